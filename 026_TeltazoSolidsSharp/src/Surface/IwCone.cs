/*
 * Models a right circular cone, or a cylinder when the semi-angle is zero, as an analytic surface.
 * Its u is the angle in degrees about the placement's z axis, and its v is the axial distance from
 * the placement origin; the radius at v is the bottom radius plus tan(semi-angle) times v. The
 * constructors fill the placement, bottom radius, semi-angle and a periodic UV domain, and Height,
 * TopRadius and the angle properties are read back from that domain, so any call that replaces or
 * rescales it (AdjustSTEPUVDomain, TrimWithDomain, Transform, GlobalPointSolveSTEP) changes them
 * as well. EvaluatePoint and Evaluate negate u for inside-out cones and clamp into the domain
 * before computing, and much of the normal, offset, box and cache code samples the surface through
 * them. The plane and cone intersections build lines, circles and ellipses for special layouts and
 * otherwise raise rbNeedsMoreIntersections, so GlobalSurfaceIntersect passes the pair to the base
 * algorithm.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Surface
{
    // Implementation of Teltazo.Core.IwCone.
    public class IwCone : IwAnalyticSurface
    {
        /// <summary>
        /// Radius of the circle at v = 0, the level of the placement origin, not necessarily the
        /// domain's lowest v. The evaluators compute radius as this plus tan(semi-angle)·v.
        /// Transform scales it and TrimWithDomain grows or shrinks it when the origin is moved up
        /// the axis.
        /// </summary>
        protected double m_dBotRadius;
        /// <summary>
        /// Semi-angle in degrees, converted to radians at every use. A value within 1e-12 of zero
        /// makes IsCylinder true. The radii-based constructors and the TopRadius setter compute it
        /// with an arctangent of (top − bottom) over height, so it comes out negative when the top
        /// radius is smaller than the bottom one.
        /// </summary>
        protected double m_dSemiAngle;
        /// <summary>
        /// When set, u is negated before evaluation, odd u derivatives change sign, and the offset
        /// revolution axis, directrix y axis and start-plane angles are reversed to match.
        /// </summary>
        protected bool m_insideOut;

        //   Typed constructor.
        //constructs the cone from an axis, bottom radius and semi-angle.
        public IwCone(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, double dBotRadius, double dSemiAngle, bool bSwapUV, bool insideOutFlag)
        {
            // The swap flag is stored in the base class; in this class it decides which parameter
            // GetAxialParamExtent and GetSTEPLinearParamExtent treat as axial, and how
            // CreateOffsetSurface samples and revolves.
            m_bSwapUV = bSwapUV;

            // The placement is built from origin, x and y; the evaluators use the product of the x
            // and y axes as the axial direction, and other methods read Position.ZAxis.
            m_vPosition.SetCanonical(crOrigin, crXAxis, crYAxis);
            m_dBotRadius = dBotRadius;
            m_dSemiAngle = dSemiAngle;
            m_insideOut = insideOutFlag;

            // A semi-angle of 90 degrees or more would make tan(semi-angle) in the evaluators
            // infinite or change sign, so the bound is checked after the fields are stored.
            IwAssert.IsTrue(dSemiAngle >= 0.0 && dSemiAngle < 90);

            //set up the UV domain information
            m_vAnalUVDomain = new IwPeriodicUVDomain(new IwVector2d(0, -1.234567e+06), new IwVector2d(360.0, 1.234567e+06));

            // u is periodic with a 360 degree period and spans 0 to 360, while v spans a symmetric
            // interval about zero. Height is Max.y − Min.y, so for this constructor it is the
            // whole symmetric span and TopRadius is computed over that span.
            m_vAnalUVDomain.SetPeriodicU(true, 360.0);
            m_vAnalUVDomain.SetPeriodicV(false, 1.0);   //a dummy value, but it must be set
        }

        //   Typed constructor.
        //general constructor where definition is based on axis, top and bottom radii, start and end angle and height along the axis.
        public IwCone(
            IwVector3d crOrigin,
            IwVector3d crXAxis,
            IwVector3d crYAxis,
            double dBotRadius,
            double dTopRadius,
            double dStartAngle,
            double dEndAngle,
            double dHeight,
            bool bSwapUV,
            bool insideOutFlag)
        {
            m_bSwapUV = bSwapUV;

            m_vPosition.SetCanonical(crOrigin, crXAxis, crYAxis);
            m_dBotRadius = dBotRadius;
            m_insideOut = insideOutFlag;

            // vr is the axial direction as the product of the two placement axes; the top profile
            // point sits dHeight along it and dTopRadius along x.
            var vr = crXAxis * crYAxis;
            IwVector3d vBot = new IwVector3d(crOrigin + m_dBotRadius * crXAxis);
            IwVector3d t = new IwVector3d(crOrigin + dHeight * vr + dTopRadius * crXAxis);

            //   Set up the new axis and rotated top and bottom points
            if (dStartAngle > 1.0e-12)
            {
                // The rotation turns about the axis through the origin by the start angle in
                // degrees, carrying both profile points into the half-plane where the surface
                // begins.
                IwAxis2Placement vmat = new IwAxis2Placement(false);
                vmat.RotateAboutAxisAtPointDegrees(dStartAngle, crOrigin, vr);
                vmat.TransformPoint(vBot, out vBot);
                vmat.TransformPoint(t, out t);
            }

            //determine the semi_angle
            m_dSemiAngle = 0.0;
            // The semi-angle comes from the radius difference over the height. Example: bottom 10,
            // top 15, height 5 gives Atan2(5, 5) = 45 degrees. If the radii differ by no more than
            // 1e-12 the semi-angle stays 0 and the cone is a cylinder.
            var z = dTopRadius - dBotRadius;
            if (System.Math.Abs(z) > 1e-12)
            {
                // Atan2 takes the height as its second argument, so a negative radius difference
                // gives a negative angle, and a zero height with a non-zero difference gives ±90
                // degrees.
                m_dSemiAngle = 180.0 * System.Math.Atan2(z, dHeight) / Math.PI;
            }

            //set up the uv domain information
            m_vAnalUVDomain = new IwPeriodicUVDomain(
                new IwVector2d(dStartAngle, 0.0),
                new IwVector2d(dEndAngle, dHeight));

            // u runs from the start to the end angle in degrees with a 360 degree period, so a
            // full cone uses 0 to 360; v runs from 0 to dHeight, so Height equals dHeight here.
            m_vAnalUVDomain.SetPeriodicU(true, 360.0);
            // v is not periodic; the period argument is set to the height only because the call
            // needs a value.
            m_vAnalUVDomain.SetPeriodicV(false, dHeight);
        }

        //   Typed constructor.
        //general constructor where definition is based on axis, top and bottom radii, uv domain.
        public IwCone(
            IwVector3d crOrigin,
            IwVector3d crXAxis,
            IwVector3d crYAxis,
            double dBotRadius,
            double dTopRadius,
            IwPeriodicUVDomain domain,
            bool bSwapUV,
            bool insideOutFlag)
        {
            m_bSwapUV = bSwapUV;

            m_vPosition.SetCanonical(crOrigin, crXAxis, crYAxis);
            m_dBotRadius = dBotRadius;
            m_insideOut = insideOutFlag;

            // The slope is measured over the V interval's maximum and the rotation uses the U
            // interval's minimum, so a domain whose v starts above 0 gives a semi-angle computed
            // over 0..Max.y.
            double dHeight = domain.VInterval.Max;
            double startAngle = domain.UInterval.Min;

            var vr = crXAxis * crYAxis;
            IwVector3d vBot = new IwVector3d(crOrigin + m_dBotRadius * crXAxis);
            IwVector3d t = new IwVector3d(crOrigin + dHeight * vr + dTopRadius * crXAxis);

            //   Set up the new axis and rotated top and bottom points
            if (startAngle > 1.0e-12)
            {
                var vmat = new IwAxis2Placement(false);
                vmat.RotateAboutAxisAtPointDegrees(startAngle, crOrigin, vr);
                vmat.TransformPoint(vBot, out vBot);
                vmat.TransformPoint(t, out t);
            }

            //determine the semi_angle
            m_dSemiAngle = 0.0;
            // Same slope rule as the other radii-based constructor: equal radii within 1e-12 leave
            // a cylinder, otherwise the degrees of Atan2(top − bottom, height).
            var z = dTopRadius - dBotRadius;
            if (System.Math.Abs(z) > 1e-12)
            {
                m_dSemiAngle = 180.0 * System.Math.Atan2(z, dHeight) / Math.PI;
            }

            //   Set up the uv domain information.
            m_vAnalUVDomain = domain;
        }

        // Default constructor.
        public IwCone() { }

        //   Copy constructor.
        public IwCone(IwCone crCone)
            : base(crCone)
        {
            // The base copy constructor carries the placement, swap flag and domain; only the
            // three cone fields are copied here.
            m_dBotRadius = crCone.m_dBotRadius;
            m_dSemiAngle = crCone.m_dSemiAngle;
            m_insideOut = crCone.m_insideOut;
        }

        //   Specialization of Teltazo.Core.IwSurface::AdjustSTEPUVDomain.
        public override void AdjustSTEPUVDomain(IwPeriodicUVDomain crNewSTEPUVDomain)
        {
            // The domain is replaced outright; because Height, TopRadius and the angle properties
            // are read from it, they change with it while the bottom radius and semi-angle stay as
            // stored.
            m_vAnalUVDomain = crNewSTEPUVDomain;
        }

        //   Conveniance function to retrieve the start angle of the cone.
        public double StartAngleInDegrees
        {
            // The u lower bound, in degrees, of the current analytic domain.
            get { return m_vAnalUVDomain.Min.x; }
        }

        //   Conveniance function to retrieve the end angle of the cone.
        public double EndAngleInDegrees
        {
            // The u upper bound, in degrees; for a full cone built by the first constructor it is
            // 360.
            get { return m_vAnalUVDomain.Max.x; }
        }

        //   Specialization of Teltazo.Core.IwSurface.NaturalUVDomain.
        public override IwExtent2d NaturalUVDomain
        {
            // A new extent is built from the domain's Min and Max on every call; trim bounds are
            // not used here.
            get { return new IwExtent2d(m_vAnalUVDomain.Min, m_vAnalUVDomain.Max); }
        }

        /// <summary>
        /// Returns the periodic domain of the underlying analytic
        /// surface along with its periodicity information.
        /// </summary>
        public override IwExtent2d PeriodicUVDomainUnbounded
        {
            get
            {
                // Unlike NaturalUVDomain this uses the periodic domain's trim bounds.
                return new IwExtent2d(m_vAnalUVDomain.TrimMin, m_vAnalUVDomain.TrimMax);
            }
        }

        //   Make an exact copy of this cone.
        public override void Copy(out IwSurface rpNewSurface)
        {
            // The copy constructor duplicates the cone fields and the base state, and the
            // assertion checks the new object before it is handed out.
            IwCone pnew = new IwCone(this);
            IwAssert.NotNull(pnew);

            rpNewSurface = pnew;
        }

        //   Make a canonical cone with given orientation and the given parameters.
        public static void CreateCanonical(IwAxis2Placement crOrigin, double dRadius, double dSemiAngle, out IwCone rpNewCone)
        {
            // Same semi-angle range as the first constructor checks, tested before the placement
            // is read.
            IwAssert.IsTrue(dSemiAngle >= 0.0 && dSemiAngle < 90);
            
            // The cone is built with the swap and inside-out flags off, so it gets the 0..360 u
            // range and the symmetric v range of the first constructor.
            rpNewCone = new IwCone(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, dRadius, dSemiAngle, false, false);
            IwAssert.NotNull(rpNewCone);
        }

        //   Specialization of Teltazo.Core.IwSurface::CreateIsoParametricCurve.
        public override void CreateIsoParametricCurve(IwSrfParamType eSurfParam, double dIsoParameter, double d3DTolerance, out IwCurve rpNewIsoCurve, IwExtent2d? pOptDomain)
        {
            // A fixed u gives a straight generator from the domain's top v to its bottom v; a
            // fixed v gives a circle, or a point curve at the apex.
            if (eSurfParam == IwSrfParamType.UDirection)   // Line along the cone plane.
            {
                // vt1 is the upper end and vt2 the lower end of the generator at angle
                // dIsoParameter.
                IwVector2d vt1 = new IwVector2d(dIsoParameter, m_vAnalUVDomain.Max.y);
                IwVector2d vt2 = new IwVector2d(dIsoParameter, m_vAnalUVDomain.Min.y);

                if (pOptDomain.HasValue)
                {
                    // An optional domain replaces only the v range; u stays at dIsoParameter.
                    vt1.y = pOptDomain.Value.Max.y;
                    vt2.y = pOptDomain.Value.Min.y;
                }

                IwVector3d new_pt3, new_pt4;
                // EvaluatePoint negates u for inside-out cones and clamps both end points into the
                // analytic domain.
                EvaluatePoint(vt1, out new_pt3);
                EvaluatePoint(vt2, out new_pt4);

                // Dividing by Height, not by the vector's own length, makes the line's parameter
                // run over 0..Height and reach new_pt3 at its end when the v range is the whole
                // domain. For a cylinder the vector is unit length; for a 45 degree cone its
                // length is about 1.414.
                IwVector3d new_vec = new_pt3 - new_pt4;
                new_vec /= Height;    // Normalised.

                rpNewIsoCurve = new IwLine(new_pt4, new_vec, new IwExtent1d(0.0, Height), 1.0, 3);
            }
            else   // Curve around the circumference of the cone.
            {
                // The arc covers the domain's u range in degrees, or the optional domain's u
                // range.
                IwPeriodicExtent1d circle_extent = new IwPeriodicExtent1d(m_vAnalUVDomain.Min.x, m_vAnalUVDomain.Max.x);
                if (pOptDomain.HasValue)
                {
                    circle_extent.SetMinMax(pOptDomain.Value.Min.x, pOptDomain.Value.Max.x);
                }

                // The radius at the requested v follows the same rule as the evaluators. Example:
                // bottom 10, semi-angle 45, v = 5 gives 15.
                double vRad = IwMath.DegreesToRadians(m_dSemiAngle);
                var Rad_at_z = m_dBotRadius + Math.Tan(vRad) * dIsoParameter;

                // The circle's centre lies on the axis, dIsoParameter along the z axis from the
                // origin.
                IwVector3d cent_pt = Position.Origin + dIsoParameter * Position.ZAxis;

                // A radius within 1e-12 of zero is snapped to exactly zero, so the apex case below
                // is caught by the exact comparison.
                if (System.Math.Abs(Rad_at_z) < 1e-12)
                {
                    Rad_at_z = 0.0;
                }

                // At the apex a circle of radius zero is not built; a degenerate cubic B-spline at
                // the centre point is returned instead, with its parameter range set to the arc's
                // angle range so callers see the same domain.
                if (Rad_at_z == 0.0)
                {
                    IwBSplineCurve vcurve;
                    IwBSplineCurve.CreateDegenerateCurve(3, cent_pt, out vcurve);
                    vcurve.EditParameterization(new IwExtent1d(circle_extent.Min, circle_extent.Max));

                    rpNewIsoCurve = vcurve;
                    return;
                }

                // The circle is laid in the placement's x–y plane at the computed centre, over the
                // chosen angle extent, with degree 3.
                rpNewIsoCurve = new IwCircle(cent_pt, Position.XAxis, Position.YAxis, circle_extent, Rad_at_z, 3);
            }
        }

        // Creates an iso circle from a point. Try to find an iso circle that passes through a 
        // point. If the point does not lie on the cylinder then the circle will not exist.
        public void CreateIsoCircleFromPoint(IwVector3d crReferencePoint, double d3DTolerance, out IwCircle rpCircle)
        {
            // The out value stays null for every early return, and also when the matched height is
            // at a zero-radius end.
            rpCircle = null;
            // Create a line through the mid points of the v loops at each u (ie. Perpendicular to 
            // the cylinder. This is the v iso curve at that u).
            IwSrfParamType eSurfParam;
            // Gives the axial parameter's extent and direction, v when the swap flag is off and u
            // when it is on.
            var v_extent = GetAxialParamExtent(out eSurfParam);
            IwVector2d vMin = this.NaturalUVDomain.Min;
            IwVector2d vMax = this.NaturalUVDomain.Max;

            // Setting the non-axial coordinate of vMax to that of vMin makes the two samples
            // differ only along the axial parameter; without swap they form the generator at u =
            // Min.x from the domain's lowest to highest v.
            if (eSurfParam == IwSrfParamType.UDirection)
            {
                vMax.y = vMin.y;
            }
            else
            {
                vMax.x = vMin.x;
            }

            IwVector3d vec1, vec2;
            vec1 = new IwVector3d();
            vec2 = new IwVector3d();

            // Both samples go through EvaluatePoint, so they are clamped into the domain and
            // flipped for inside-out cones.
            EvaluatePoint(vMin, out vec1);
            EvaluatePoint(vMax, out vec2);

            // This becomes the line that the original cylinder was based on. Now find
            // the closest point on that line to the point we were give in v space.
            IwVector3d cline_norm = vec2 - vec1;


            // The plane has the cone axis as its normal and passes through the reference point, so
            // where it meets the generator is at the reference point's axial height.
            IwVector3d STEPAxial = m_vPosition.ZAxis;


            double rline_t;
            bool rbParallel;
            // The call fails when the generator lies parallel to the plane; no circle can then be
            // chosen and the out value stays null.
            if (!IwGeometryUtilities.LinePlaneIntersect(vec1, cline_norm, crReferencePoint, STEPAxial, out rline_t, out rbParallel))
            {
                // rbParallel must be true, so point not on cylinder.
                return;
            }

            // rline_t is a fraction of the generator segment, so multiplying by its length turns
            // it into a distance. Example: length 10, tolerance 0.01: t = −0.0005 gives −0.005 and
            // passes, t = 1.002 gives 10.02 and is rejected.
            double len_mat = vec2.DistanceBetween(vec1);
            if (rline_t * len_mat < -d3DTolerance)
            {
                return;
            }
            if (rline_t * len_mat > len_mat + d3DTolerance)
            {
                return;
            }

            // Points accepted within tolerance just outside the segment are clamped back onto it
            // before interpolating.
            if (rline_t < 0.0)
            {
                rline_t = 0.0;
            }
            if (rline_t > 1.0)
            {
                rline_t = 1.0;
            }

            // The point exists on the cylinder.
            double d_shifted_param = v_extent.Evaluate(rline_t);

            bool bDegen = false;
            // Within tolerance of the lower end the height snaps to the extent's minimum, so the
            // circle lies exactly on the boundary; a bottom radius below 1e-12 marks the apex and
            // no circle is returned.
            if (rline_t * len_mat < d3DTolerance)
            {
                // Close to the lower bound.
                d_shifted_param = v_extent.Min;
                if (m_dBotRadius < 1e-12)
                {
                    bDegen = true;
                    IwVector3d cpt = m_vPosition.Origin;
                }
            }
            else if (rline_t * len_mat > len_mat - d3DTolerance)
            {
                // Close to the upper bound.
                d_shifted_param = v_extent.Max;
                // Within tolerance of the upper end the height snaps to the maximum; for a true
                // cone whose top radius is below 1e-12 the top is the apex and no circle is
                // returned.
                if (!IsCylinder())
                {
                    if (TopRadius < 1e-12)
                    {
                        bDegen = true;
                        IwVector3d cpt = m_vPosition.Origin + Height * m_vPosition.ZAxis;
                    }
                }
            }

            // The circle is made by CreateIsoParametricCurve along the axial parameter at the
            // interpolated height and cast to IwCircle.
            if (!bDegen)
            {
                IwCurve vpCurve;
                CreateIsoParametricCurve(eSurfParam, d_shifted_param, 0.0, out vpCurve);
                rpCircle = (IwCircle)vpCurve;
            }

            return;
        }

        //   Specialization of Teltazo.Core.IwSurface::CreateGeneratorFromAngle.
        public override void CreateGeneratorFromAngle(double dAngleDegArg, out IwCurve rpGeneratorCurveArg)
        {
            // The start point is the point at bottom radius on the x axis, that is u = 0 and v =
            // 0.
            IwVector3d vtop = m_vPosition.Origin + m_dBotRadius * m_vPosition.XAxis;
            IwVector3d vec = m_vPosition.ZAxis;

            // For a cylinder the generator runs straight up the axis with weight 1. Otherwise the
            // unit axis is tilted by the semi-angle about the y axis through the origin, and the
            // weight becomes 1/cos(semi-angle), about 1.414 for 45 degrees.
            IwVector3d conic_dir = vec;
            double semi_angle = m_dSemiAngle;
            double line_weight = 1.0;
            if (semi_angle != 0.0)
            {
                line_weight = 1.0 / Math.Cos(IwMath.DegreesToRadians(semi_angle));
                IwVector3d cpt = m_vPosition.Origin + vec;
                IwAxis2Placement comp_matrix = new IwAxis2Placement(false);
                comp_matrix.RotateAboutAxisAtPointDegrees(semi_angle, m_vPosition.Origin, m_vPosition.YAxis);
                comp_matrix.TransformPoint(cpt, out cpt);
                conic_dir = cpt - m_vPosition.Origin;
            }
            // A second point one unit along the profile direction lets the rotation below carry
            // the direction as well as the start point.
            IwVector3d v2 = vtop + conic_dir;

            IwAxis2Placement vmat = new IwAxis2Placement(false);
            // Both points are turned about the axis by the requested angle in degrees, and the
            // direction is taken again from their difference; rotation keeps it unit length.
            vmat.RotateAboutAxisAtPointDegrees(dAngleDegArg, m_vPosition.Origin, vec);
            vmat.TransformPoint(vtop, out vtop);
            vmat.TransformPoint(v2, out v2);
            conic_dir = v2 - vtop;

            // The line's parameter runs over 0..Height with line_weight as its weight argument and
            // degree 3.
            double h = Height;
            var l = new IwExtent1d(0.0, h);
            var v1 = new IwLine(vtop, conic_dir, l, line_weight, 3);

            IwAssert.NotNull(v1);
            rpGeneratorCurveArg = v1;
        }

        //   Specialization of Teltazo.Core.IwSurface::CreateOffsetSurface.
        public override void CreateOffsetSurface(
            double dSignedOffsetDistance,
            double dApproximationTolerance,
            IwTArray<IwSurface> rOffsetSurfaces)
        {
            // The output array is emptied first, so it stays empty if the offset collapses onto
            // the axis.
            rOffsetSurfaces.ReSet();

            //
            // Create the line curves at the extreme ends of the cone.
            // One is at the top and one at the bottom of the cone.
            //
            IwVector2d uv1;
            IwVector2d uv2;
            IwVector2d uv3;

            // The natural domain supplies both the sample points and the parameter range the
            // revolved surface is fitted to.
            IwExtent2d uvd = NaturalUVDomain;

            // Two end points and a midpoint are taken along one parameter with the other at its
            // minimum: with swap the first fraction varies, without swap the second, which gives
            // the generator at the start angle from bottom to top.
            if (m_bSwapUV)
            {
                uv1 = uvd.Evaluate(0.0, 0.0);
                uv2 = uvd.Evaluate(1.0, 0.0);
                uv3 = uvd.Evaluate(0.5, 0.0);
            }
            else
            {
                uv1 = uvd.Evaluate(0, 0);
                uv2 = uvd.Evaluate(0, 1);
                uv3 = uvd.Evaluate(0, 0.5);
            }

            // Create the lines that we will revolve to create the new offset surface.
            IwVector3d pt1;
            IwVector3d pt2;

            IwVector3d normal_at_uv3;
            EvaluatePoint(uv1, out pt1);
            // On a cone the normal is the same along a whole generator, so the normal at the
            // midpoint offsets both end points.
            EvaluateNormal(uv3, true, true, out normal_at_uv3);
            // A positive distance moves along the normal as EvaluateNormal returns it; a negative
            // one moves the other way.
            pt1 += dSignedOffsetDistance * normal_at_uv3;

            EvaluatePoint(uv2, out pt2);
            pt2 += dSignedOffsetDistance * normal_at_uv3;

            IwCurve lineCurve;
            // The offset generator becomes a degree-3 line segment that is revolved below.
            IwCurve.CreateLineSegment(3, true, pt1, pt2, out lineCurve);

            //
            // We must test to ensure that the new surface's radii are not zero.
            //
            double radTop;
            double radBot;
            // The distances of the two offset end points from the axis are the radii of the offset
            // surface at its ends.
            IwGeometryUtilities.LinePointDistance(
                            m_vPosition.Origin,
                            m_vPosition.ZAxis,
                            pt1,
                            out radTop);
            IwGeometryUtilities.LinePointDistance(
                            m_vPosition.Origin,
                            m_vPosition.ZAxis,
                            pt2,
                            out radBot);

            // Don't need to check for radTop == 0.0 && radBot == 0.0
            // as this is checked in the CreateLineSegment function, which we call previously.
            if ((radTop < dApproximationTolerance) && (radBot < dApproximationTolerance))
            {
                // Both radii below the tolerance means the offset generator lies on the axis, for
                // example a cylinder of radius 5 offset by −5; no surface is added.
                return;
            }

            // The revolution sweeps the same angle span in degrees as the cone's domain.
            double sweep_angle = EndAngleInDegrees - StartAngleInDegrees;

            IwVector3d vAxis;
            // For an inside-out cone the axis is reversed, so the revolution runs in the direction
            // its negated u runs.
            if (m_insideOut)
            {
                vAxis = -m_vPosition.ZAxis;
            }
            else
            {
                vAxis = m_vPosition.ZAxis;
            }

            IwBSplineSurface nr_offset_surf;
            // The segment's NURBS form is revolved about the axis through the origin, keeping the
            // swap flag so the new surface's u and v match this cone's order.
            IwBSplineSurface.CreateSurfOfRevolution(
                lineCurve.GetNURBS(true), m_vPosition.Origin, vAxis, sweep_angle, out nr_offset_surf, m_bSwapUV);

            // This surface might need to be adjusted.
            nr_offset_surf.Reparameterize(uvd);

            IwSurface rpNewSurface;
            // The result added to the output is a copy made with CopyAndAddAnalytics.
            nr_offset_surf.CopyAndAddAnalytics(out rpNewSurface);

            rOffsetSurfaces.Add(rpNewSurface);
        }

        /// <summary>
        /// Builds the circle about the axis at the axial height of a point, with its radius
        /// interpolated between bottom and top radii and covering the domain's angle range. A point
        /// whose height lies outside 0..Height by more than the tolerance trips an assertion.
        /// </summary>
        public void CreateDirectrixFromPoint(IwVector3d rPointArg, double d3DTolerance, out IwBSplineCurve rpDirectrixCurveArg)
        {
            rpDirectrixCurveArg = null;

            // These are the angular (x) bounds of the domain and become the arc's start and end
            // angles in degrees.
            double v_min = m_vAnalUVDomain.Min.x;
            double v_max = m_vAnalUVDomain.Max.x;

            // The axial range is measured from the placement origin, 0 to Height, and not from the
            // domain's lowest v.
            double v_min_d = 0;
            double v_max_d = Height;

            IwVector3d vec1 = m_vPosition.Origin;
            IwVector3d vec2 = m_vPosition.ZAxis;

            double rLineV;
            // The closest-point parameter along the unit z axis is the point's axial distance from
            // the origin.
            IwGeometryUtilities.LineClosestPoint(vec1, vec2, rPointArg, out rLineV);

            var sDom = new IwExtent1d(v_min_d, v_max_d);

            // Clamp, so that first input point is on the domain.
            if (sDom.IsValueOnBoundary(rLineV, d3DTolerance))
            {
                rLineV = sDom.ClampValue(rLineV);
            }

            // Any height still outside the range after the clamp trips the assertion.
            if (!sDom.ContainsValue(rLineV))
            {
                IwAssert.Fails();
            }

            var pt = new IwVector3d(vec1 + rLineV * vec2);

            // v1 is the fraction of the height, and the radius is linearly interpolated. Example:
            // bottom 10, top 20, Height 10, height 4 gives v1 = 0.4 and radius 14.
            double v1 = (rLineV - v_min_d) / (v_max_d - v_min_d);
            double RadToUse = m_dBotRadius + v1 * (TopRadius - m_dBotRadius);

            IwVector3d xaxis, yaxis;
            xaxis = m_vPosition.XAxis;
            yaxis = m_vPosition.YAxis;
            // For inside-out cones the y axis is negated so the circle runs the way the negated u
            // runs.
            if (m_insideOut)
            {
                yaxis = -yaxis;
            }

            var new_axis = new IwAxis2Placement(false);
            new_axis.SetCanonical(pt, xaxis, yaxis);

            // As surface was created from full circle, create full circle, unless u-direction trimmed.
            IwBSplineCurve pbs;
            // A degree-3 circle segment in quadric parametrisation is made between the two angles
            // about the new placement.
            IwBSplineCurve.CreateCircleSegment(3, new_axis, RadToUse, v_min, v_max, IwNurbCircleParam.Quadric, out pbs);
            IwAssert.NotNull(pbs);

            rpDirectrixCurveArg = pbs;
        }

        //   Specialization of Teltazo.Core.IwSurface::DropPointFast.
        public override bool DropPointFast(
            IwExtent2d crUVDomain,
            IwSolverOperationType eSolverOperation,
            IwVector3d crTestPoint,
            IwVector3d? cpOptInteriorPointingVector,
            double dDistanceTolerance,
            double? cpdOptTargetDistance,
            IwSolutionRequestedType eSolutionRequested,
            IwSolutionArray rSolutions)
        {
            // Returns false and leaves rSolutions unchanged, so no fast projection is done for
            // cones.
            return false;
        }

        //   Specialization of Teltazo.Core.IwSurface::Evaluate.
        public override void Evaluate(IwVector2d crUV,
            int lHighestUDeriv,
            int lHighestVDeriv,
            bool bUFromLeft,
            bool bVFromLeft,
            bool bOnlyUpperHalf,
            IwVector3d[,] aDerivatives)
        {
            // Make sure output fits in the array.
            if ((aDerivatives.GetLength(0) <= lHighestUDeriv)
                || (aDerivatives.GetLength(1) <= lHighestVDeriv)) IwAssert.Fails();

            // make sure u and v in the range
            if (m_insideOut)
            {
                // For inside-out cones u is negated before the domain test, so the clamp acts on
                // the negated angle; the caller's value is unchanged because the struct parameter
                // is a local copy.
                crUV.x = -crUV.x;
            }

            // Points outside the analytic domain are pulled onto its boundary before evaluation.
            if (!m_vAnalUVDomain.ContainsPoint2d(crUV))
            {
                crUV = m_vAnalUVDomain.ClampPoint2d(crUV);
            }

            // make the point. p = origin_+ rad_ * (cos (u) * xaxis_ + sin (u) * yaxis_) + crUV.Y * top_
            IwVector3d origin_ = m_vPosition.Origin;
            // The axial direction is the product of the placement's x and y axes, as in
            // EvaluatePoint.
            IwVector3d xaxis_ = m_vPosition.XAxis;
            IwVector3d yaxis_ = m_vPosition.YAxis;
            IwVector3d perp_commondir = xaxis_ * yaxis_;

            double new_cos_val, new_sin_val;
            // u is in degrees: the derivative loop below multiplies by π/180 for each order, the
            // chain-rule factor for a degree argument.
            IwMath.ComputeCosAndSin(crUV.x, out new_cos_val, out new_sin_val);

            // Must take semi-angle into account.
            var ang_multiplier = 0.017453292519943295;   // PI/180.0
            // The radius grows linearly with v. Example: bottom 10, semi-angle 45, v = 5 gives 15.
            double tanofangle = Math.Tan(m_dSemiAngle * ang_multiplier);
            double rad_at_v = m_dBotRadius + tanofangle * crUV.y;

            //
            // Calculate the new point on the surface and return to the user.
            //
            aDerivatives[0, 0] = origin_ + rad_at_v * (new_cos_val * xaxis_ + new_sin_val * yaxis_) + crUV.y * perp_commondir;

            // The v derivative is the radial direction times tan(semi-angle) plus the axis; for a
            // cylinder it is the unit axis.
            if (lHighestVDeriv > 0)
            {
                aDerivatives[0, 1] = (new_cos_val * xaxis_ + new_sin_val * yaxis_) * tanofangle + perp_commondir;
            }

            // Array of signs to use for the derivative calculations.
            double[] arGrad = new double[] { new_cos_val, -new_sin_val, -new_cos_val, new_sin_val };
            // Each u derivative rotates the radial direction by a quarter turn. The sign table
            // gives the x and y coefficients: order 1 takes indices 1 and 0, −sin and cos, and
            // order 2 takes −cos and −sin.
            for (var d2 = 1; d2 <= lHighestUDeriv; d2++)
            {
                rad_at_v *= ang_multiplier;
                // rad_at_v gains another factor of π/180 per order, so order n carries (π/180)^n.
                // Example: radius 10 gives a first derivative of length about 0.1745 per degree.
                aDerivatives[d2, 0] = rad_at_v * (xaxis_ * arGrad[d2 % 4] + yaxis_ * arGrad[(d2 + 3) % 4]);

                if (m_insideOut && d2 % 2 == 1)
                {
                    // The chain rule for negated u flips the sign of the odd-order u
                    // derivatives only.
                    aDerivatives[d2, 0] = -aDerivatives[d2, 0];
                }
            }
        }

        //   Specialization of Teltazo.Core.IwSurface::EvaluatePoint.
        public override void EvaluatePoint(IwVector2d crUV, out IwVector3d rPoint)
        {
            // p = origin + (bottom radius + tan (semi-angle) * v) * (cos (u) * xaxis + sin (u) * yaxis) + v * zaxis
            IwVector3d canon_origin_ = m_vPosition.Origin;
            IwVector3d canon_xaxis_ = m_vPosition.XAxis;
            IwVector3d canon_yaxis_ = m_vPosition.YAxis;
            IwVector3d perp_commondir = canon_xaxis_ * canon_yaxis_;

            // Flip and clamp follow the same order as in Evaluate, so both methods give the same
            // point for the same input.
            if (m_insideOut)
            {
                crUV.x = -crUV.x;
            }

            // Values outside the domain are clamped onto its boundary.
            if (!m_vAnalUVDomain.ContainsPoint2d(crUV))
            {
                crUV = m_vAnalUVDomain.ClampPoint2d(crUV);
            }

            double cos_val;
            double sin_val;
            IwMath.ComputeCosAndSin(crUV.x, out cos_val, out sin_val);

            // Convert from degrees to radians.
            var dt_radians = m_dSemiAngle * Math.PI / 180.0;

            // Example: bottom 10, semi-angle 45, u = 90, v = 5 gives radius 15 and the point
            // origin + 15·y + 5·z.
            var rad_at_v = m_dBotRadius + Math.Tan(dt_radians) * crUV.y;

            rPoint = canon_origin_ + rad_at_v * (cos_val * canon_xaxis_ + sin_val * canon_yaxis_) + crUV.y * perp_commondir;
        }

        //   Specialization of Teltazo.Core.IwSurface::EvaluateNormal
        public override void EvaluateNormal(IwVector2d crUV, bool bUFromLeft, bool bVFromLeft, out IwVector3d surfacePoint, out IwVector3d rSurfaceNormal)
        {
            // The flip and clamp here act on a local copy, which is flipped back before Evaluate
            // applies its own flip to the copy it receives.
            if (m_insideOut)
            {
                // Flipping, clamping and flipping back leaves the clamped u in caller terms, so
                // the later v tests and sample offsets use the same clamped value Evaluate sees.
                crUV.x = -crUV.x;
            }

            if (!m_vAnalUVDomain.ContainsPoint2d(crUV))
            {
                crUV = m_vAnalUVDomain.ClampPoint2d(crUV);
            }

            if (m_insideOut)
            {
                crUV.x = -crUV.x;
            }

            IwVector3d[,] d = new IwVector3d[2, 2];
            // One evaluation gives the point in d[0,0], the u derivative in d[1,0] and the v
            // derivative in d[0,1].
            Evaluate(crUV, 1, 1, false, false, true, d);

            surfacePoint = d[0, 0];

            // With a zero bottom radius the bottom is the apex, where the u derivative vanishes;
            // any v below 1e-12 then gets −z as normal.
            if (crUV.y < 1e-12 && m_dBotRadius == 0.0)
            {
                rSurfaceNormal = -m_vPosition.ZAxis;
                return;
            }

            // At the domain's top v the cone closes to the apex when the top radius is exactly
            // zero, and +z is returned there.
            if (Math.Abs(crUV.y - m_vAnalUVDomain.Max.y) < 1e-12)
            {
                if (TopRadius == 0.0)
                {
                    rSurfaceNormal = m_vPosition.ZAxis;
                    return;
                }
            }

            // A squared length above 1e-24, a length above 1e-12, is accepted and unitised; a
            // shorter product means a derivative vanished.
            rSurfaceNormal = d[1, 0] * d[0, 1];   // z * u. (The other way, u * z, will give the (inner) normal for inside out cylinders).
            if (rSurfaceNormal.LengthSquared() > 1e-24)
            {
                rSurfaceNormal.Unitize();
                return;
            }

            // Some derivatives are zero. Choose another uv on the face and try that.
            for (double init = 1e-08; init < 0.1; init *= 10.0)
            {
                // Offsets grow tenfold from 1e-8 while below 0.1. The first sample steps to the
                // side named by the from-left flags, and the other four are the diagonal
                // neighbours, so at least one falls inside at a corner.
                IwVector2d[] try_me = new IwVector2d[5];
                if (bUFromLeft)
                {
                    try_me[0].x = crUV.x + init;
                }
                else
                {
                    try_me[0].x = crUV.x - init;
                }

                if (bVFromLeft)
                {
                    try_me[0].y = crUV.y + init;
                }
                else
                {
                    try_me[0].y = crUV.y - init;
                }

                // If corner, use internal uv.
                try_me[1].x = crUV.x + init;
                try_me[1].y = crUV.y + init;
                try_me[2].x = crUV.x - init;
                try_me[2].y = crUV.y - init;
                try_me[3].x = crUV.x - init;
                try_me[3].y = crUV.y + init;
                try_me[4].x = crUV.x + init;
                try_me[4].y = crUV.y - init;

                IwExtent2d dom = NaturalUVDomain;

                for (int j = 0; j < 5; j++)
                {
                    // An exception from Evaluate skips that sample. If no sample gives a long
                    // enough product, the last un-normalised product is returned.
                    try
                    {
                        Evaluate(try_me[j], 1, 1, bUFromLeft, bVFromLeft, true, d);
                    }
                    catch
                    {
                        continue;
                    }

                    rSurfaceNormal = d[1, 0] * d[0, 1];   // z * u. (The other way, u * z, will give the (inner) normal for inside out cylinders).
                    if (rSurfaceNormal.LengthSquared() > 1e-24)
                    {
                        rSurfaceNormal.Unitize();
                        return;
                    }
                }
            }
        }

        //   Get the parameters of this cone.
        public void GetCanonical(ref IwAxis2Placement rOrigin, out double rdRadius, out double rdSemiAngle)
        {
            // The placement, bottom radius and degree semi-angle returned are enough to rebuild
            // the cone with CreateCanonical, though the domain is not included.
            rOrigin = m_vPosition;

            rdRadius = m_dBotRadius;
            rdSemiAngle = m_dSemiAngle;
        }

        //   Conveniance function to determine if the cone is an "inside out" surface.
        public override bool InsideOutFlag
        {
            get { return m_insideOut; }
        }

        //   Conveniance function to get the bottom height of the cone.
        public double BottomHeight
        {
            // Fixed at 0.0 whatever the domain, since heights are measured from the placement
            // origin.
            get { return 0.0; }
        }

        //   Conveniance function to get the bottom radius of the cone.
        public double BottomRadius
        {
            get { return m_dBotRadius; }

            set
            {
                // The top radius is saved first and assigned back after the change, so its setter
                // recomputes the semi-angle and the top circle stays put. Example: bottom 10, top
                // 20, Height 10, new bottom 15 gives atan(5/10) ≈ 26.57 degrees.
                double ocr = TopRadius;
                m_dBotRadius = value;
                TopRadius = ocr;
            }
        }

        //   Conveniance function to get the top radius of the cone.
        public double TopRadius
        {
            // Example: bottom 10, semi-angle 45, Height 10 gives 20. Height here is the full v
            // span, not the domain's Max.y.
            get
            {
                // Convert from degrees to radians.
                double vRad = IwMath.DegreesToRadians(m_dSemiAngle);
                // Work out the radius at the end of the surface.
                return m_dBotRadius + Math.Tan(vRad) * Height;
            }
            set
            {
                // The semi-angle is recomputed from the radius difference over Height, with
                // BottomRadius read as the current value. A zero Height divides by zero, giving
                // ±90 degrees for a non-zero difference and NaN for a zero one.
                m_dSemiAngle = IwMath.RadiansToDegrees(Math.Atan((value - BottomRadius) / Height));
            }
        }

        //   Conveniance function to get the height of the cone.
        public double Height
        {
            // The v span of the analytic domain; it also feeds TopRadius, iso lines and bounding.
            get { return m_vAnalUVDomain.Max.y - m_vAnalUVDomain.Min.y; }
        }

        //   Get the extent of the axial (linear) parameter and its direction.
        IwExtent1d GetAxialParamExtent(out IwSrfParamType eSurfParam)
        {
            IwExtent1d extent;

            IwExtent2d domain = NaturalUVDomain;

            // Without swap the axial parameter is v; with swap it is u. GetSTEPLinearParamExtent
            // returns the same pair.
            if (!m_bSwapUV)
            {
                double minValue = domain.Min.y;
                double maxValue = domain.Max.y;
                extent = new IwExtent1d(minValue, maxValue);
                eSurfParam = IwSrfParamType.VDirection;
            }
            else
            {
                double minValue = domain.Min.x;
                double maxValue = domain.Max.x;
                extent = new IwExtent1d(minValue, maxValue);
                eSurfParam = IwSrfParamType.UDirection;
            }
            return extent;
        }

        //   Conveniance function to get the top height of the cone.
        public double TopHeight
        {
            // Equal to Height because BottomHeight is fixed at 0.
            get { return Height; }
        }

        //   Specialization of Teltazo.Core.IwSurface::GetSTEPLinearParamExtent.
        public IwExtent1d GetSTEPLinearParamExtent(out IwSrfParamType pSurfParam)
        {
            IwExtent2d vDomain = NaturalUVDomain;
            IwExtent1d vReturnValue;

            // The swap flag decides which natural-domain interval is linear; IntersectWithPlane
            // uses its length to set line weights and extents.
            if (m_bSwapUV)
            {
                vReturnValue = new IwExtent1d(vDomain.Min.x, vDomain.Max.x);
                pSurfParam = IwSrfParamType.UDirection;
            }
            else
            {
                vReturnValue = new IwExtent1d(vDomain.Min.y, vDomain.Max.y);
                pSurfParam = IwSrfParamType.VDirection;
            }

            return vReturnValue;
        }

        //   Specialization of Teltazo.Core.IwSurface::GlobalPointSolveSTEP.
        public override void GlobalPointSolveSTEP(
            IwExtent2d crAnalUVDomain,
            IwSolverOperationType eSolverOperation,
            IwVector3d crTestPoint,
            double dDistanceTolerance,
            double? cpdOptTargetDistance,
            IwSolutionRequestedType eSolutionRequested,
            IwSolutionArray rSolutions)
        {
            //   Only full closest point operations requested, so this is not very general.
            IwAssert.IsTrue(
                eSolverOperation == IwSolverOperationType.Minimize ||
                eSolverOperation == IwSolverOperationType.Maximize ||
                eSolverOperation == IwSolverOperationType.Normalize ||
                eSolverOperation == IwSolverOperationType.Intersect);

            // The cone's own domain is replaced by the argument before solving, so the cone keeps
            // that domain after this call returns.
            AdjustSTEPUVDomain(crAnalUVDomain);

            // The solver searches over the natural domain of the newly set analytic domain.
            var vUVDomain = NaturalUVDomain;

            // The base solver fills rSolutions; each start value is then remapped below into this
            // cone's own parameters.
            GlobalPointSolve(
                vUVDomain,
                eSolverOperation,
                crTestPoint,
                dDistanceTolerance,
                cpdOptTargetDistance,
                eSolutionRequested,
                rSolutions);

            // With no solutions there is nothing to remap.
            if (rSolutions.Size == 0)
            {
                return;
            }

            // The duplicate tolerance grows with the domain's diagonal: for a diagonal of (360,
            // 10) the literal factor is multiplied by 371.
            var vd = crAnalUVDomain.DiagonalVector;
            var vTolerance = 9.999999999999999e-05 * (1 + vd.x + vd.y);
            int numPoles = 0;
            int numUVSeams = 0;
            for (int i = 0; i < rSolutions.Size; i++)
            {
                // Each solution's uv is evaluated to a 3D point and inverted again with
                // STEPInversion, which gives canonical parameters and a location class.
                var tPoint = new IwVector3d();
                var currSol = rSolutions[i];
                IwVector2d uv = new IwVector2d(currSol.m_vStart[0], currSol.m_vStart[1]);

                EvaluatePoint(uv, out tPoint);

                IwVector2d aInversion;
                IwLocationType vLocation;

                // A new periodic domain is built from the requested 2D domain for the inversion
                // call.
                var vd2 = new IwPeriodicUVDomain(crAnalUVDomain);
                STEPInversion(vd2, tPoint, dDistanceTolerance, out aInversion, out vLocation);

                currSol.m_vStart[0] = aInversion.x;
                currSol.m_vStart[1] = aInversion.y;
                rSolutions[i] = currSol;

                // Only non-interior solutions are counted and compared with earlier ones, since
                // only seams and poles can map two distinct solutions to the same uv.
                if (vLocation != IwLocationType.Interior)
                {
                    if (vLocation == IwLocationType.Pole)
                    {
                        ++numPoles;
                    }
                    else if (vLocation == IwLocationType.UVSeam)
                    {
                        ++numUVSeams;
                    }

                    // Duplicate solution, ignore.
                    for (int j = 0; j < i; j++)
                    {
                        // Each earlier solution already holds its remapped parameters, so the
                        // comparison is in the same uv terms.
                        var currSolj = rSolutions[j];
                        var vuvtest = new IwVector2d(currSolj.m_vStart[0], currSolj.m_vStart[1]);

                        // When an earlier solution sits within tolerance, this one is moved to the
                        // far side of the seam or pole so the two stay distinct.
                        if (aInversion.DistanceBetween(vuvtest) <= vTolerance)
                        {
                            switch (vLocation)
                            {
                                case IwLocationType.USeam:
                                    {
                                        // A u-seam duplicate is moved to 360, the other end of the
                                        // periodic angle range.
                                        currSol.m_vStart[0] = 360d;
                                        break;
                                    }
                                case IwLocationType.VSeam:
                                    {
                                        // A v-seam duplicate is moved to the domain's top v.
                                        currSol.m_vStart[1] = crAnalUVDomain.Max.y;
                                        break;
                                    }
                                case IwLocationType.UVSeam:
                                    {
                                        // More than two UV-seam hits move u to 360, and an even
                                        // count moves v to the top. Example: the second hit keeps
                                        // u and moves v, and the fourth moves both.
                                        if (numUVSeams > 2)
                                        {
                                            currSol.m_vStart[0] = 360.0;
                                        }
                                        if (numUVSeams % 2 != 0) break;
                                        currSol.m_vStart[1] = crAnalUVDomain.Max.y;
                                        break;
                                    }
                                case IwLocationType.Pole:
                                    {
                                        // The second pole hit is moved to the domain's u maximum;
                                        // later ones are spread across u.
                                        if (numPoles == 2)
                                        {
                                            currSol.m_vStart[0] = crAnalUVDomain.Max.x;
                                        }
                                        else if (numPoles > 2)
                                        {
                                            // Example: five solutions over a 360 degree range give
                                            // a step of 90, so the third pole goes to the u
                                            // minimum plus 90.
                                            var duval = vd.x / (rSolutions.Size - 1);
                                            currSol.m_vStart[0] = crAnalUVDomain.Min.x + duval * (numPoles - 2);
                                        }

                                        break;
                                    }
                                // Other location types go on to the next earlier solution without
                                // change.
                                default:
                                    continue;
                            }
                        }
                    }
                    // The possibly moved parameters are stored back whether or not a duplicate was
                    // found.
                    rSolutions[i] = currSol;
                }
            }
        }

        // This is the function that is overridden by the shape class
        public override void GlobalSurfaceIntersect(
            IwExtent2d crUVDomain,
            IwSurface crOtherSurface,
            IwExtent2d crOtherUVDomain,
            bool[] bUseSurfaceEdges,
            double? pdOpt3DApproximationTol,
            double? pdOptAngleTolRadians,
            IwTArray<IwCurve> pOpt3DCurves,
            IwTArray<IwCurve> pOptSurface1UVCurves,
            IwTArray<IwCurve> pOptSurface2UVCurves,
            IwTArray<IwTsectCurveType> pOptCurveTypes,
            IwTArray<double> pOptDeviations)
        {
            // Starting at true sends any surface type without an analytic branch, such as a torus,
            // to the generic algorithm.
            bool vbNeedsMoreIntersections = true;

            // Planes .
            if (crOtherSurface is IwBSPlane)
            {
                // Planes are handled by the analytic plane intersection, which clears the flag
                // when its result is complete.
                IntersectWithPlane(
                    crUVDomain,
                    (IwBSPlane) crOtherSurface,
                    crOtherUVDomain,
                    bUseSurfaceEdges,
                    pdOpt3DApproximationTol,
                    pdOptAngleTolRadians,
                    out vbNeedsMoreIntersections,
                    pOpt3DCurves,
                    pOptSurface1UVCurves,
                    pOptSurface2UVCurves,
                    pOptCurveTypes,
                    pOptDeviations);
            }
            // Other cone.
            else if (crOtherSurface is IwCone)
            {
                // Another cone or cylinder goes through IntersectWithCone with this cone as the
                // first surface.
                IntersectWithCone(
                    crUVDomain,
                    (IwCone) crOtherSurface,
                    crOtherUVDomain,
                    bUseSurfaceEdges,
                    pdOpt3DApproximationTol,
                    pdOptAngleTolRadians,
                    out vbNeedsMoreIntersections,
                    pOpt3DCurves,
                    pOptSurface1UVCurves,
                    pOptSurface2UVCurves,
                    pOptCurveTypes,
                    pOptDeviations);
            }
            else if (crOtherSurface is IwTorus)
            {
                // No analytic solution; left to the generic algorithm below.
            }
            else if (crOtherSurface is IwSphere)
            {
                // Since intersect is commutative, but inputs different, just
                // reverse input to the sphere and reverse the output after the call.
                bool[] a = new bool[2];
                // The edge flags are swapped so the sphere's routine sees its own surface first;
                // the two UV-curve arrays are also swapped in the call so results land on the
                // right surface.
                a[0] = bUseSurfaceEdges[1];
                a[1] = bUseSurfaceEdges[0];
                ((IwSphere) crOtherSurface).IntersectWithCone(
                    crOtherUVDomain,
                    this,
                    crUVDomain,
                    a,
                    pdOpt3DApproximationTol,
                    pdOptAngleTolRadians,
                    out vbNeedsMoreIntersections,
                    pOpt3DCurves,
                    pOptSurface2UVCurves,
                    pOptSurface1UVCurves,
                    pOptCurveTypes,
                    pOptDeviations);
            }
            else if (crOtherSurface is IwBSSurfOfExtrusion)
            {
                if (IsCylinder())
                {
                    bool[] vbusesurfaceedges = new bool[2];
                    vbusesurfaceedges[0] = bUseSurfaceEdges[1];
                    vbusesurfaceedges[1] = bUseSurfaceEdges[0];
                    var vs = (IwBSSurfOfExtrusion)crOtherSurface;
                    IwAssert.Fails();
                }
            }
            else if (crOtherSurface is IwSurfOfRevolution)
            {
                // Since intersect is commutative, but inputs different, just
                // reverse input to the surface of revolution and reverse the output after the call.
                bool[] a = new bool[2];
                // Same swap of edge flags and UV outputs as for spheres, so the surface of
                // revolution computes with itself first.
                a[0] = bUseSurfaceEdges[1];
                a[1] = bUseSurfaceEdges[0];
                ((IwSurfOfRevolution)crOtherSurface).IntersectWithCone(
                    crOtherUVDomain,
                    this,
                    crUVDomain,
                    a,
                    pdOpt3DApproximationTol,
                    pdOptAngleTolRadians,
                    out vbNeedsMoreIntersections,
                    pOpt3DCurves,
                    pOptSurface2UVCurves,
                    pOptSurface1UVCurves,
                    pOptCurveTypes,
                    pOptDeviations);
            }

            // No analytics yet found. Use the generic
            // algorithm to find the intersections.
            if (vbNeedsMoreIntersections)
            {
                // Any branch that set the flag, or no branch at all, leads to the base algorithm
                // with the original arguments.
                base.GlobalSurfaceIntersect(
                        crUVDomain,
                        crOtherSurface,
                        crOtherUVDomain,
                        bUseSurfaceEdges,
                        pdOpt3DApproximationTol,
                        pdOptAngleTolRadians,
                        pOpt3DCurves,
                        pOptSurface1UVCurves,
                        pOptSurface2UVCurves,
                        pOptCurveTypes,
                        pOptDeviations);
            }
        }

        //   Specialization of IwSurface::IntersectWithPlane.
        //   You must call the base class first from your specialization when you overload this function.
        public override void IntersectWithPlane(
            IwExtent2d crUVDomain,
            IwBSPlane crPlane,
            IwExtent2d crOtherUVDomain,
            bool[] bUseSurfaceEdges,
            double? pdOpt3DApproximationTol,
            double? pdOptAngleTolRadians,
            out bool rbNeedsMoreIntersections,
            IwTArray<IwCurve> pOpt3DCurves,
            IwTArray<IwCurve> pOptSurface1UVCurves,
            IwTArray<IwCurve> pOptSurface2UVCurves,
            IwTArray<IwTsectCurveType> pOptCurveTypes,
            IwTArray<double> pOptDeviations)
        {
            // The flag stays false for every return where the analytic answer is complete,
            // including no intersection.
            rbNeedsMoreIntersections = false;

            // Each optional output is emptied, so after the call each output array has one entry
            // per curve found here.
            if (pOpt3DCurves != null)
            {
                pOpt3DCurves.ReSet();
            }
            if (pOptSurface1UVCurves != null)
            {
                pOptSurface1UVCurves.ReSet();
            }
            if (pOptSurface2UVCurves != null)
            {
                pOptSurface2UVCurves.ReSet();
            }
            if (pOptCurveTypes != null)
            {
                pOptCurveTypes.ReSet();
            }
            if (pOptDeviations != null)
            {
                pOptDeviations.ReSet();
            }

            // Bounding box check.
            IwExtent3d c1Box = new IwExtent3d(), c2Box = new IwExtent3d();
            // The plane's box is widened by the tolerance, 1e-24 by default, so a plane just
            // touching the cone still passes.
            CalculateBoundingBox(crUVDomain, ref c1Box);
            crPlane.CalculateBoundingBox(crOtherUVDomain, ref c2Box);

            double ztol = 1e-24;
            if (pdOpt3DApproximationTol.HasValue)
            {
                ztol = pdOpt3DApproximationTol.Value;
            }
            c2Box.ExpandAbsolute(ztol);

            // Disjoint boxes mean no intersection; the outputs stay empty and the flag stays
            // false.
            if (c1Box.AreDisjoint(c2Box))
            {
                return;
            }

            // The cone is taken from the origin to Height along the axis and from the start to the
            // end angle.
            double z = Height;
            var v_start = StartAngleInDegrees;
            var v_end = EndAngleInDegrees;

            double axis_angle;
            // pt1 is the plane's normal and pt2 a point on it.
            IwVector3d pt1 = crPlane.Position.ZAxis;
            IwVector3d pt2 = crPlane.Position.Origin;
            IwVector3d axis = m_vPosition.ZAxis;

            IwVector3d bot_point = m_vPosition.Origin;
            IwVector3d top_point = bot_point + z * axis;

            IwCurve res_crv1 = null;
            IwCurve res_crv2 = null;

            var planeIsTangent = false;
            var pln_at_circ_centre = new IwVector3d();
            const double kAngTol = 1.0e-06;
            double chk_angle;

            // Angle between the cone axis and the plane normal.
            axis.AngleBetweenInRadians(pt1, out axis_angle);

            // The angle is folded into 0..π/2 and the normal flipped with it, so the normal points
            // within 90 degrees of the axis and the signed distance below uses that sign.
            if (axis_angle > Math.PI / 2.0)
            {
                axis_angle = Math.PI - axis_angle;
                pt1 = -pt1;
            }

            // Signed distance of the bottom centre from the plane along the possibly flipped
            // normal.
            pln_at_circ_centre = (bot_point - pt2);
            double len_cyl = pln_at_circ_centre.Dot(pt1);

            // An angle within 1e-6 of π/2 means the normal is perpendicular to the axis, so the
            // plane runs parallel to it and any cut is along generator lines.
            if ((System.Math.PI / 2.0 - axis_angle) < kAngTol)   //   Plane contains the axis direction.
            {
                IwVector3d circ_pt, circ_pt1;
                double line_wt;

                IwSrfParamType eSurfParamTmp;
                // The lines span the length of the linear parameter, measured from 0.
                IwExtent1d lin_extent = GetSTEPLinearParamExtent(out eSurfParamTmp);
                IwExtent1d clin_extent = new IwExtent1d(0.0, lin_extent.Length);

                // Reused as a unit direction in the plane, perpendicular to the axis, along which
                // the intersection lines are offset.
                pln_at_circ_centre = axis * pt1;

                if (IsCylinder())
                {
                    double new_tol = 1e-06;
                    if (pdOpt3DApproximationTol.HasValue)
                    {
                        new_tol = pdOpt3DApproximationTol.Value;
                    }

                    // A plane farther from the axis than the radius plus the tolerance misses the
                    // cylinder.
                    if (System.Math.Abs(len_cyl) > m_dBotRadius + new_tol)
                    {
                        return;
                    }

                    // The weight is Height over the linear parameter's length, 1 when they match.
                    line_wt = z / lin_extent.Length;

                    // A distance within tolerance of the radius makes the plane tangent, giving a
                    // single line.
                    if (System.Math.Abs(len_cyl) > m_dBotRadius - new_tol)
                    {
                        // The line is a tangent line.
                        circ_pt = pt1;
                        // The contact direction points from the axis toward the plane: the negated
                        // normal when the bottom centre lies on the normal's positive side.
                        if (len_cyl > 0.0)
                        {
                            circ_pt = -circ_pt;
                        }

                        // Exclude the solution if the tangent solution does not lie in the span.
                        axis.CCWAngleBetweenInRadians(m_vPosition.XAxis, circ_pt, out chk_angle);

                        // Each angle test negates the angle for inside-out cones, wraps negatives
                        // by a full turn and converts to degrees. Example: −30 degrees becomes
                        // 330.
                        if (m_insideOut)
                        {
                            chk_angle = -chk_angle;
                        }
                        if (chk_angle < 0.0)
                        {
                            chk_angle = 2.0 * Math.PI + chk_angle;
                        }
                        chk_angle = IwMath.RadiansToDegrees(chk_angle);
                        // The tangent line is kept only if its angle lies within the cone's angle
                        // range.
                        if ((chk_angle >= v_start) && (chk_angle <= v_end))
                        {
                            circ_pt = bot_point + m_dBotRadius * circ_pt;
                            res_crv1 = new IwLine(circ_pt, axis, clin_extent, line_wt, 3);
                            planeIsTangent = true;
                        }
                    }
                    else   // Two lines of intersection.
                    {
                        // Foot of the perpendicular from the bottom centre onto the plane.
                        circ_pt = bot_point - len_cyl * pt1;

                        // Half the chord across the circle. Example: radius 5, distance 3 gives 4.
                        double len = IwMath.Sqrt(m_dBotRadius * m_dBotRadius - len_cyl * len_cyl);
                        // The two lines sit at ± half the chord along the in-plane direction, and
                        // each is kept only if its angle is in range.
                        circ_pt1 = circ_pt + len * pln_at_circ_centre;
                        axis.CCWAngleBetweenInRadians(m_vPosition.XAxis, (circ_pt1 - bot_point), out chk_angle);
                        if (m_insideOut)
                        {
                            chk_angle = -chk_angle;
                        }
                        if (chk_angle < 0.0)
                        {
                            chk_angle = 2.0 * Math.PI + chk_angle;
                        }
                        chk_angle = IwMath.RadiansToDegrees(chk_angle);
                        if ((chk_angle >= v_start) && (chk_angle <= v_end))
                        {
                            res_crv1 = new IwLine(circ_pt1, axis, clin_extent, line_wt, 3);
                        }

                        // The second line, on the other side, passes the same angle test.
                        circ_pt1 = circ_pt - len * pln_at_circ_centre;
                        axis.CCWAngleBetweenInRadians(m_vPosition.XAxis, (circ_pt1 - bot_point), out chk_angle);
                        if (m_insideOut)
                        {
                            chk_angle = -chk_angle;
                        }
                        if (chk_angle < 0.0)
                        {
                            chk_angle = 2.0 * Math.PI + chk_angle;
                        }
                        chk_angle = IwMath.RadiansToDegrees(chk_angle);
                        if ((chk_angle >= v_start) && (chk_angle <= v_end))
                        {
                            res_crv2 = new IwLine(circ_pt1, axis, clin_extent, line_wt, 3);
                        }
                    }
                }
                else
                {
                    IwVector3d line_dir = new IwVector3d();

                    // For a true cone the parallel-plane cut is two generators only when the plane
                    // holds the axis; any other offset is left to the generic algorithm.
                    if (System.Math.Abs(len_cyl) > 1.0e-12)   // Not done yet - plane does not pass through the cone axis.
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }

                    // The bottom end is at the bottom radius on the negative in-plane side, and
                    // its angle is taken from the negated direction.
                    circ_pt = bot_point - m_dBotRadius * pln_at_circ_centre;
                    axis.CCWAngleBetweenInRadians(m_vPosition.XAxis, -pln_at_circ_centre, out chk_angle);
                    if (m_insideOut)
                    {
                        chk_angle = -chk_angle;
                    }
                    if (chk_angle < 0.0)
                    {
                        chk_angle = 2.0 * Math.PI + chk_angle;
                    }
                    chk_angle = IwMath.RadiansToDegrees(chk_angle);
                    if ((chk_angle >= v_start) && (chk_angle <= v_end))
                    {
                        // Need to take account of semi angle, otherwise translated 
                        // cylinders will not quite line up at the end points.
                        circ_pt1 = top_point - TopRadius * pln_at_circ_centre;
                        line_dir = circ_pt1 - circ_pt;
                        // The weight is the slant length over the linear length. Example: bottom
                        // 10, top 20, Height 10 gives a slant of 14.14; over a linear length of 10
                        // the weight is about 1.414.
                        line_wt = line_dir.Length() / lin_extent.Length;
                        line_dir.Unitize();
                        res_crv1 = new IwLine(circ_pt, line_dir, clin_extent, line_wt, 3);
                    }

                    // The generator on the positive side is built the same way.
                    circ_pt = bot_point + m_dBotRadius * pln_at_circ_centre;
                    axis.CCWAngleBetweenInRadians(m_vPosition.XAxis, pln_at_circ_centre, out chk_angle);
                    if (m_insideOut)
                    {
                        chk_angle = -chk_angle;
                    }
                    if (chk_angle < 0)
                    {
                        chk_angle = 2.0 * Math.PI + chk_angle;
                    }
                    chk_angle = IwMath.RadiansToDegrees(chk_angle);
                    if ((chk_angle >= v_start) && (chk_angle <= v_end))
                    {
                        circ_pt1 = top_point + TopRadius * pln_at_circ_centre;
                        line_dir = circ_pt1 - circ_pt;
                        line_wt = line_dir.Length() / lin_extent.Length;
                        line_dir.Unitize();
                        res_crv2 = new IwLine(circ_pt, line_dir, clin_extent, line_wt, 3);
                    }
                }
            }
            else if (axis_angle < kAngTol)                                    // Plane is perpendicular to axis, so if intersecton, ...
            {
                // With the normal along the axis, the cut is the circle at the plane's height; the
                // default tolerance for finding it is 1e-6.
                double radtol = 1e-06;
                if (pdOpt3DApproximationTol.HasValue)
                {
                    radtol = pdOpt3DApproximationTol.Value;
                }

                IwCircle new_circ = null;
                // The plane point pt2 is used as reference, and a null circle (plane outside the
                // height range) ends the call with nothing found.
                CreateIsoCircleFromPoint(pt2, radtol, out new_circ);
                res_crv1 = new_circ;
                if (res_crv1 == null)
                {
                    return;
                }
            }
            else   // Plane oblique to the axis.
            {
                // On a true cone a tilt of π/2 minus the semi-angle or more gives a section that
                // is not closed; example: semi-angle 30 degrees hands over any axis angle from 60
                // degrees up.
                if (!IsCylinder())
                {
                    // If the plane is as steep as the cone profile, leave it to the generic algorithm.
                    double theta = IwMath.DegreesToRadians(m_dSemiAngle);
                    if (axis_angle >= (Math.PI / 2.0 - Math.Abs(theta)))
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }
                }
                // Planes within 2 degrees of parallel to the axis are handed over as well.
                if ((Math.PI / 2.0 - axis_angle) < IwMath.DegreesToRadians(2.0))   // Possible intersection of profile line with the conics.
                {
                    rbNeedsMoreIntersections = true;
                    return;
                }

                IwVector3d tmp_int_pt1 = IwVector3d.Zero;
                double line_t;
                bool is_parallel;

                // The axis crossed with the normal, then crossed with the axis again, gives the
                // unit direction perpendicular to the axis in the plane holding the axis and the
                // normal; the ellipse's axis ends lie on the two generators along it.
                pln_at_circ_centre = axis * pt1;
                pln_at_circ_centre = axis * pln_at_circ_centre;
                pln_at_circ_centre.Unitize();

                // First generator line.
                IwVector3d gen_start = bot_point - m_dBotRadius * pln_at_circ_centre;
                // The generator on the negative side runs from the bottom circle to the top
                // circle.
                IwVector3d gen_end = top_point - TopRadius * pln_at_circ_centre;
                IwVector3d gen_dir = gen_end - gen_start;
                gen_dir.Unitize();

                // A true result with the parallel flag set means the generator lies in the plane
                // and is returned as a tangent line.
                if (IwGeometryUtilities.LinePlaneIntersect(gen_start, gen_dir, pt2, pt1,
                                                            out line_t, out is_parallel))
                {
                    // Without the parallel flag, line_t is the hit parameter used below for the
                    // first ellipse end.
                    if (is_parallel)
                    {
                        res_crv1 = new IwLine(gen_start, gen_dir, new IwExtent1d(0.0, gen_start.DistanceBetween(gen_end)), 1.0, 3);
                        planeIsTangent = true;
                    }
                }
                else   // Plane parallel to the generator and tangent to cone.
                {
                    rbNeedsMoreIntersections = true;
                    return;
                }

                if (res_crv1 == null)   // Opposite generator line.
                {
                    // The first crossing point is stored before gen_start and gen_dir are replaced
                    // for the opposite generator.
                    tmp_int_pt1 = gen_start + line_t * gen_dir;
                    // The opposite generator lies on the positive side of the same direction.
                    gen_start = bot_point + m_dBotRadius * pln_at_circ_centre;
                    gen_end = top_point + TopRadius * pln_at_circ_centre;
                    gen_dir = gen_end - gen_start;
                    gen_dir.Unitize();

                    if (IwGeometryUtilities.LinePlaneIntersect(gen_start, gen_dir,
                        pt2, pt1, out line_t, out is_parallel))
                    {
                        if (is_parallel)
                        {
                            res_crv1 = new IwLine(gen_start, gen_dir, new IwExtent1d(0.0, gen_start.DistanceBetween(gen_end)), 1.0, 3);
                            planeIsTangent = true;
                        }
                    }
                    else    // Plane parallel to the generator and tangent to cone.
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }
                }

                if (res_crv1 == null)   // Ellipse through both generator intersections.
                {
                    // The second crossing point, on the opposite generator, completes the ellipse
                    // axis.
                    IwVector3d tmp_int_pt2 = gen_start + line_t * gen_dir;
                    IwVector3d tia_final = tmp_int_pt2 - tmp_int_pt1;
                    // Crossing points closer than 1e-12 collapse to a single point, returned as a
                    // degenerate cubic B-spline.
                    if (tia_final.LengthSquared() < 1e-24)   // Degenerate, single point intersection.
                    {
                        IwBSplineCurve fed;
                        IwBSplineCurve.CreateDegenerateCurve(3, tmp_int_pt1, out fed);
                        res_crv1 = fed;
                    }
                    else
                    {
                        // sto is half the chord between the points, cmid the ellipse centre, and
                        // the half length is the semi-axis along sto.
                        IwVector3d sto = (tmp_int_pt2 - tmp_int_pt1) / 2.0;

                        IwVector3d cmid = tmp_int_pt1 + sto;

                        double line_length = sto.Length();
                        sto.Unitize();
                        // The angle of sto about the axis is found as in the line cases, with
                        // values under 1e-12 snapped to 0 so an angle just below zero does not
                        // wrap to 360.
                        axis.CCWAngleBetweenInRadians(m_vPosition.XAxis, sto, out chk_angle);
                        if (m_insideOut)
                        {
                            chk_angle = -chk_angle;
                        }
                        if (System.Math.Abs(chk_angle) < 1e-12)
                        {
                            chk_angle = 0.0;
                        }
                        if (chk_angle < 0.0)
                        {
                            chk_angle = 2.0 * Math.PI + chk_angle;
                        }
                        chk_angle = IwMath.RadiansToDegrees(chk_angle);
                        double ellipse_start;
                        // ellipse_start lines the ellipse parameter up with the cone's start
                        // angle. Example: start 0, end 360, sto at 90 degrees falls in range,
                        // giving 180 + 0 − 90 = 90 with sto flipped.
                        if (chk_angle <= v_start)
                        {
                            ellipse_start = v_start - chk_angle;
                        }
                        else if ((chk_angle > v_start) && (chk_angle < v_end))
                        {
                            ellipse_start = 180.0 + v_start - chk_angle;
                            sto = -sto;
                        }
                        else
                        {
                            ellipse_start = 360.0 + v_start - chk_angle;
                        }
                        // The start is wrapped back into 0..360.
                        if (ellipse_start < 0)
                        {
                            ellipse_start += 360;
                        }
                        else if (ellipse_start > 360)
                        {
                            ellipse_start -= 360;
                        }

                        // The normal crossed with sto gives the in-plane direction for the second
                        // semi-axis.
                        IwVector3d crny = pt1 * sto;
                        double rad_major;
                        if (IsCylinder())
                        {
                            // For a cylinder the second semi-axis equals the radius.
                            rad_major = m_dBotRadius;       // right circular
                        }
                        else
                        {
                            // Radius of major axis of an ellipse at Z
                            IwVector3d iic = cmid - bot_point;
                            // Axial distance of the ellipse centre above the bottom centre.
                            double m_parallel = iic.Dot(axis);
                            // Cone radius at that height by linear interpolation over Height.
                            double rad_at_z1 = ((TopRadius - m_dBotRadius) *
                                                 m_parallel / z + m_dBotRadius);
                            // Half chord of that circle through the centre, with the centre's
                            // squared distance from the axis subtracted. Example: radius 10 and
                            // distance 6 give 8.
                            rad_major = IwMath.Sqrt(rad_at_z1 * rad_at_z1 - (iic.LengthSquared() - m_parallel * m_parallel));
                        }

                        // The end angle covers the same span as the cone; a span running past 360
                        // is not built and goes to the generic algorithm.
                        double end_s_angle = ellipse_start + v_end - v_start;
                        if (end_s_angle <= 360)
                        {
                            sto.Unitize();
                            crny.Unitize();
                            // The ellipse uses a periodic extent from ellipse_start to end_s_angle
                            // in degrees.
                            IwPeriodicExtent1d param_extent = new IwPeriodicExtent1d(ellipse_start, end_s_angle);
                            res_crv1 = new IwEllipse(cmid, sto, crny, param_extent, line_length, rad_major, 3);
                        }
                        else
                        {
                            rbNeedsMoreIntersections = true;
                            return;
                        }
                    }
                }
            }

            // At most two curves are added, each only when built.
            if ((pOpt3DCurves != null) && (res_crv1 != null))
            {
                pOpt3DCurves.Add(res_crv1);
            }
            if ((pOpt3DCurves != null) && (res_crv2 != null))
            {
                pOpt3DCurves.Add(res_crv2);
            }

            // Each curve gets null UV curves, a zero deviation, and a tangent or crossing type set
            // by planeIsTangent.
            for (var i = 0; pOpt3DCurves != null && i < pOpt3DCurves.Size; i++)
            {
                if (pOptSurface1UVCurves != null)
                {
                    pOptSurface1UVCurves.Add(null);
                }
                if (pOptSurface2UVCurves != null)
                {
                    pOptSurface2UVCurves.Add(null);
                }
                if (pOptCurveTypes != null)
                {
                    if (planeIsTangent)
                    {
                        pOptCurveTypes.Add(IwTsectCurveType.Tangent);
                    }
                    else
                    {
                        pOptCurveTypes.Add(IwTsectCurveType.Crossing);
                    }
                }

                if (pOptDeviations != null)
                {
                    pOptDeviations.Add(0);
                }
            }
        }

        //   Specialization of IwSurface::IntersectWithCone.
        //   You must call the base class first from your specialization when you overload this function.
        public virtual void IntersectWithCone(
            IwExtent2d crUVDomain,
            IwCone crCone,
            IwExtent2d crOtherUVDomain,
            bool[] bUseSurfaceEdges,
            double? pdOpt3DApproximationTol,
            double? pdOptAngleTolRadians,
            out bool rbNeedsMoreIntersections,
            IwTArray<IwCurve> pOpt3DCurves,
            IwTArray<IwCurve> pOptSurface1UVCurves,
            IwTArray<IwCurve> pOptSurface2UVCurves,
            IwTArray<IwTsectCurveType> pOptCurveTypes,
            IwTArray<double> pOptDeviations)
        {
            // The flag is cleared first, so every return below, including no intersection, reports
            // a complete result unless set again.
            rbNeedsMoreIntersections = false;
            // This method writes to the 3D curve list without further null checks, so a missing
            // list trips the assertion.
            if (pOpt3DCurves == null) IwAssert.Fails();

            if (pOpt3DCurves != null)
            {
                pOpt3DCurves.ReSet();
            }
            if (pOptSurface1UVCurves != null)
            {
                pOptSurface1UVCurves.ReSet();
            }
            if (pOptSurface2UVCurves != null)
            {
                pOptSurface2UVCurves.ReSet();
            }
            if (pOptCurveTypes != null)
            {
                pOptCurveTypes.ReSet();
            }
            if (pOptDeviations != null)
            {
                pOptDeviations.ReSet();
            }

            // A cone intersected with itself returns no curves.
            if (ReferenceEquals(this, crCone))
            {
                return;
            }

            // Without a supplied tolerance it is 1e-6 times one plus the other box's diagonal
            // length, and the other box is widened by it before the disjoint test.
            IwExtent3d c1_box = new IwExtent3d(), c2_box = new IwExtent3d();
            CalculateBoundingBox(crUVDomain, ref c1_box);
            crCone.CalculateBoundingBox(crOtherUVDomain, ref c2_box);

            IwVector3d diag = c2_box.DiagonalVector;
            double spacedef = 1e-06 * (1.0 + diag.Length());
            if (pdOpt3DApproximationTol.HasValue)
            {
                spacedef = pdOpt3DApproximationTol.Value;
            }
            c2_box.ExpandAbsolute(spacedef);

            if (c1_box.AreDisjoint(c2_box))
            {
                return;
            }

            // Both cones are taken from their origin to Height along their own z axis.
            double cyl_z = Height;
            IwVector3d pt1 = m_vPosition.ZAxis;
            IwVector3d pt2 = m_vPosition.Origin;
            IwVector3d top_point = pt2 + cyl_z * pt1;
            double other_cyl_z = crCone.Height;
            IwVector3d axis = crCone.Position.ZAxis;
            IwVector3d tp = crCone.Position.Origin;
            IwVector3d other_top_point = tp + other_cyl_z * axis;

            // halfAngle1 is the angle between the axes folded into 0..π/2; below 1e-6 the axes
            // count as parallel.
            double halfAngle2 = 1.0e-06;
            double halfAngle1;

            // Angle between the axes, folded into [0, 90] degrees.
            pt1.AngleBetweenInRadians(axis, out halfAngle1);

            if (halfAngle1 > Math.PI / 2.0)
            {
                halfAngle1 = Math.PI - halfAngle1;
            }

            // In the parallel case rline_t is where the other origin projects onto this axis and
            // chk_dist is the distance between the two axes.
            if (halfAngle1 < halfAngle2)   // Parallel or coaxial cylinders.
            {
                double rline_t;
                IwGeometryUtilities.LineClosestPoint(pt2, pt1, tp, out rline_t);
                IwVector3d cmm = pt2 + rline_t * pt1;
                double chk_dist = cmm.DistanceBetween(tp);
                double maxrad1 = Math.Max(BottomRadius, TopRadius);
                double maxrad2 = Math.Max(crCone.BottomRadius, crCone.TopRadius);
                double minrad1 = Math.Min(BottomRadius, TopRadius);
                double minrad2 = Math.Min(crCone.BottomRadius, crCone.TopRadius);

                // Axes farther apart than the two largest radii cannot meet.
                if (chk_dist - spacedef > maxrad1 + maxrad2)
                {
                    return;
                }
                // One surface wholly inside the other cannot meet. Example: largest radius 2,
                // other's smallest 10, distance 3 gives 2 < 7.
                if (maxrad1 + spacedef < minrad2 - chk_dist)
                {
                    return;
                }
                if (maxrad2 + spacedef < minrad1 - chk_dist)
                {
                    return;
                }

                double other_top_t;
                // The other top is projected onto this axis as well; both projections above
                // Height, or both below 0, leave no axial overlap.
                IwGeometryUtilities.LineClosestPoint(pt2, pt1, other_top_point, out other_top_t);
                double t = Height;
                if (rline_t > t + spacedef
                     && other_top_t > t + spacedef)
                {
                    return;
                }
                if (rline_t < -spacedef
                     && other_top_t < -spacedef)
                {
                    return;
                }
                bool pla_is_tangent = false;
                bool pla_is_tangent1 = false;
                // Offset parallel axes are handled only for two cylinders; any cone in the pair is
                // handed over.
                if (chk_dist > spacedef)
                {
                    if ((!IsCylinder()) || (!crCone.IsCylinder()))   // Not done yet.
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }
                    pla_is_tangent1 = true;
                }
                else
                {
                    // Coaxial cylinders reach here only with radii within the tolerance, since the
                    // nesting tests above have already returned otherwise.
                    if (IsCylinder())
                    {
                        if (crCone.IsCylinder())
                        {
                            pla_is_tangent = true;
                        }
                    }
                }

                if (pla_is_tangent || pla_is_tangent1)
                {
                    // tmin and tmax become the overlap of the other's axial range with 0..t.
                    // Example: t 10, other from 4 to 15 gives 4 to 10.
                    double tmin = 0.0;
                    double tmax = t;

                    double t_low = Math.Min(rline_t, other_top_t);
                    double t_high = Math.Max(rline_t, other_top_t);

                    // If both other ends sit at or above this top, the overlap collapses to the
                    // top circle.
                    if (t_low > t - spacedef)
                    {
                        tmin = t;
                    }
                    if (t_high < tmin + spacedef)
                    {
                        tmax = tmin;
                    }
                    // The other ends narrow the interval only when they lie inside it.
                    if ((t_low > tmin) && (t_low <= t_high))
                    {
                        tmin = t_low;
                    }
                    if ((t_high < tmax) && (t_high >= tmin))
                    {
                        tmax = t_high;
                    }

                    // Coincident coaxial cylinders are reported as boundary circles, marked
                    // Coincident, and the method returns before the shared tagging loop.
                    if (pla_is_tangent)   // Coaxial cylinders: the overlap is bounded by circles.
                    {
                        IwVector3d circ_pt = pt2 + tmin * pt1;
                        IwCircle new_circ;
                        CreateIsoCircleFromPoint(circ_pt, spacedef, out new_circ);
                        if (new_circ != null)
                        {
                            pOpt3DCurves.Add(new_circ);
                            if (pOptSurface1UVCurves != null)
                            {
                                pOptSurface1UVCurves.Add(null);
                            }
                            if (pOptSurface2UVCurves != null)
                            {
                                pOptSurface2UVCurves.Add(null);
                            }
                            if (pOptCurveTypes != null)
                            {
                                pOptCurveTypes.Add(IwTsectCurveType.Coincident);
                            }
                            if (pOptDeviations != null)
                            {
                                pOptDeviations.Add(0);
                            }
                        }

                        // A second circle is added only when the overlap is longer than the
                        // tolerance.
                        if (tmax - tmin > spacedef)
                        {
                            circ_pt = pt2 + tmax * pt1;
                            CreateIsoCircleFromPoint(circ_pt, spacedef, out new_circ);
                            if (new_circ != null)
                            {
                                pOpt3DCurves.Add(new_circ);
                                if (pOptSurface1UVCurves != null)
                                {
                                    pOptSurface1UVCurves.Add(null);
                                }
                                if (pOptSurface2UVCurves != null)
                                {
                                    pOptSurface2UVCurves.Add(null);
                                }
                                if (pOptCurveTypes != null)
                                {
                                    pOptCurveTypes.Add(IwTsectCurveType.Coincident);
                                }
                                if (pOptDeviations != null)
                                {
                                    pOptDeviations.Add(0);
                                }
                            }
                        }
                        return;
                    }

                    // The cross-section circles of the two offset cylinders are intersected in the
                    // plane at the other origin's height.
                    var int_pts = new IwVector3d[6];
                    var intersect_pt = pt2 + rline_t * pt1;   // (Sort of) mid way.
                    int num_interpts;

                    IwGeometryUtilities.CircleCoPlanarCircleIntersect(
                        pt1,
                        intersect_pt,
                        BottomRadius,
                        tp,
                        crCone.BottomRadius,
                        spacedef,
                        out num_interpts,
                        int_pts);

                    // Fewer than three points gives that many lines; more means the circles
                    // coincide and the case is handed over.
                    if (num_interpts < 3)
                    {
                        for (int curs5 = 0; curs5 < num_interpts; curs5++)
                        {
                            // Each point is moved back by rline_t to this origin's level and then
                            // up to tmin, so the line spans the overlap.
                            IwVector3d start_pt = int_pts[curs5] - rline_t * pt1;
                            double line_wt = 1.0;
                            // An overlap shorter than the tolerance is widened to 100 tolerances
                            // so the line has length.
                            if ((tmax - tmin) < spacedef)
                            {
                                tmax = tmin + 100.0 * spacedef;
                            }

                            IwExtent1d clin_extent = new IwExtent1d(0.0, tmax - tmin);

                            IwLine new_line = new IwLine(start_pt + tmin * pt1, pt1, clin_extent, line_wt, 3);
                            pOpt3DCurves.Add(new_line);
                            if (pOptSurface1UVCurves != null)
                            {
                                pOptSurface1UVCurves.Add(null);
                            }
                            if (pOptSurface2UVCurves != null)
                            {
                                pOptSurface2UVCurves.Add(null);
                            }
                            if (pOptCurveTypes != null)
                            {
                                pOptCurveTypes.Add(IwTsectCurveType.Crossing);
                            }
                            if (pOptDeviations != null)
                            {
                                pOptDeviations.Add(0);
                            }
                        }

                        return;
                    }
                    rbNeedsMoreIntersections = true;
                    return;
                }
                else
                {
                    // For coaxial pairs the profiles are intersected in the half-plane along this
                    // x axis; each crossing point gives a circle.
                    IwVector3d cPt_1 = m_vPosition.XAxis;

                    // Generator lines of both cones in the same half plane.
                    var pt_on_cyl_a = pt2 + BottomRadius * cPt_1;
                    var pt_on_cyl_c = top_point + TopRadius * cPt_1;
                    var pt_on_cyl_b = tp + crCone.BottomRadius * cPt_1;
                    var pt_on_cyl_d = other_top_point + crCone.TopRadius * cPt_1;

                    var int_cpoint = new IwTArray<IwVector3d>(2);
                    // Both profiles use this x axis, so they lie in one half-plane through the
                    // shared axis.
                    IwGeometryUtilities.SegmentSegmentIntersect(pt_on_cyl_a, pt_on_cyl_c, pt_on_cyl_b,
                                                        pt_on_cyl_d, spacedef, int_cpoint);

                    // Circles that CreateIsoCircleFromPoint cannot place are skipped.
                    var num_cpts = int_cpoint.Size;
                    for (var curs5 = 0; curs5 < num_cpts; curs5++)
                    {
                        IwCircle new_circ;
                        CreateIsoCircleFromPoint(int_cpoint[curs5], spacedef, out new_circ);

                        // If double precision issue, doesn't need to be done, if curve is NULL.
                        if (new_circ != null)
                        {
                            pOpt3DCurves.Add(new_circ);
                        }
                    }
                }
            }
            else if (IsCylinder() && crCone.IsCylinder())   // Cylinders with crossing axes.
            {
                // Crossing cylinders are handled only for equal radii, where they meet in two
                // ellipses through the point where the axes cross.
                if (System.Math.Abs(TopRadius - crCone.TopRadius) > spacedef)   // Graze intersection - needs more study.
                {
                    rbNeedsMoreIntersections = true;
                    return;
                }
                var comm_perp_pts = new IwTArray<IwVector3d>(2);
                // The axis segments must cross at exactly one point, the ellipses' common centre.
                IwGeometryUtilities.SegmentSegmentIntersect(pt2, top_point, tp, other_top_point, spacedef, comm_perp_pts);
                if (comm_perp_pts.Size != 1)   // Graze intersection - needs more study.
                {
                    rbNeedsMoreIntersections = true;
                    return;
                }

                var tvecr1 = new IwVector3d();
                var tvecr2 = new IwVector3d();
                // The two vectors returned give the direction and length of the second semi-axis
                // of each ellipse.
                IwGeometryUtilities.ParallelogramCrossVectors(m_vPosition.ZAxis,
                                                      crCone.Position.ZAxis,
                                                      TopRadius,
                                                      crCone.TopRadius, out tvecr1, out tvecr2);

                // Create the intersection ellipse.
                var mabs = tvecr1.Length();

                var tn2 = m_vPosition.ZAxis;
                // Calc arbitrary vector args as common plane dir and the ellipse perp dir (ie. centre to centre line).
                var tva = crCone.Position.ZAxis;
                // tvb, perpendicular to both axes, is the direction of the semi-axis equal to the
                // radius.
                var tvb = tn2 * tva;
                tvb.Unitize();

                var tvecl = tvecr1;
                tvecl.Unitize();
                var pc = new IwAxis2Placement(false);

                // Each ellipse is built from two halves over 0..180 degrees, one on each side of
                // tvecl.
                pc.SetCanonical(comm_perp_pts[0], tvb, tvecl);
                IwBSplineCurve pt;
                IwBSplineCurve.CreateEllipseSegment(3, pc, TopRadius, mabs, 0.0, 180.0,
                                                    IwNurbCircleParam.Quadric, out pt);
                IwAssert.NotNull(pt);
                pOpt3DCurves.Add(pt);
                // The second half of the first ellipse uses the negated direction.
                pc.SetCanonical(comm_perp_pts[0], tvb, -tvecl);
                IwBSplineCurve.CreateEllipseSegment(3, pc, TopRadius, mabs, 0.0, 180, IwNurbCircleParam.Quadric, out pt);
                IwAssert.NotNull(pt);
                pOpt3DCurves.Add(pt);

                // The second ellipse uses the other vector's length and direction.
                var ma = tvecr2.Length();
                tvecl = tvecr2;
                tvecl.Unitize();
                pc.SetCanonical(comm_perp_pts[0], tvb, tvecl);
                IwBSplineCurve.CreateEllipseSegment(3, pc, TopRadius, ma, 0.0, 180.0, IwNurbCircleParam.Quadric, out pt);
                IwAssert.NotNull(pt);
                pOpt3DCurves.Add(pt);
                pc.SetCanonical(comm_perp_pts[0], tvb, -tvecl);
                IwBSplineCurve.CreateEllipseSegment(3, pc, TopRadius, ma, 0.0, 180.0, IwNurbCircleParam.Quadric, out pt);
                IwAssert.NotNull(pt);
                pOpt3DCurves.Add(pt);

            }
            else
            {
                rbNeedsMoreIntersections = true;   // Will need to implement this.
                return;
            }

            // Curves from the coaxial-cone and crossing-cylinder branches get null UV curves, a
            // zero deviation and the Crossing type.
            for (int curs = 0; curs < pOpt3DCurves.Size; curs++)
            {
                if (pOptSurface1UVCurves != null)
                {
                    pOptSurface1UVCurves.Add(null);
                }
                if (pOptSurface2UVCurves != null)
                {
                    pOptSurface2UVCurves.Add(null);
                }
                if (pOptCurveTypes != null)
                {
                    pOptCurveTypes.Add(IwTsectCurveType.Crossing);   // Will need to be changed, but works for now.
                }
                if (pOptDeviations != null)
                {
                    pOptDeviations.Add(0);
                }
            }
        }

        //   Conveniance function.
        //   Returns true if this is just a cylinder.
        public virtual bool IsCylinder()
        {
            bool b_is_cylinder = false;
            // Only the semi-angle is tested, within 1e-12 of zero; the radii are not compared.
            if (Math.Abs(m_dSemiAngle) < 1e-12)
            {
                b_is_cylinder = true;
            }
            return b_is_cylinder;
        }

        //   Specialization of IwSurface::IsBounded.
        public override bool IsBounded()
        {
            // The cone is bounded because it it is known from conic geometry, that only finite intersections exist.
            return true;
        }

        public void RotationAboutAxisZ(double dAngleDeg, IwCone rpNewCone)
        {
            // The transform turns about the cone's own axis through its origin by the given angle
            // in degrees.
            IwAxis2Placement tmat = new IwAxis2Placement(false);   // Identity transform.
            tmat.RotateAboutAxisAtPointDegrees(dAngleDeg,
                                m_vPosition.Origin, m_vPosition.ZAxis);
            IwAxis2Placement csys = new IwAxis2Placement(false);
            // The placement is carried through the rotation into csys, from which a cone of the
            // same radius and semi-angle is made.
            m_vPosition.TransformAxis2Placement(tmat, ref csys);
            IwCone.CreateCanonical(csys, m_dBotRadius, m_dSemiAngle, out rpNewCone);
            rpNewCone.AdjustSTEPUVDomain(STEPUVDomain);
        }

        public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale = null)
        {
            // Scale radius, as well, but assume uniform scale.
            if (cpOptScale.HasValue
                && ((cpOptScale.Value.x != 1.0) || (cpOptScale.Value.y != 1.0) || (cpOptScale.Value.z != 1.0)))
            {
                // Only uniform scale is accepted; differing components trip the assertion.
                if (!(IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.y)
                     && IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.z)))
                {
                    IwAssert.Fails();
                }

                // Uniform scale multiplies the bottom radius and both v bounds, while u angles and
                // the semi-angle stay. Example: factor 2 turns bottom 10, v 0..5 into bottom 20, v
                // 0..10, so the top radius goes from 15 to 30.
                m_dBotRadius *= cpOptScale.Value.x;

                IwVector2d horDom_min = m_vAnalUVDomain.Min;
                IwVector2d horDom_max = m_vAnalUVDomain.Max;
                horDom_min.y *= cpOptScale.Value.x;
                horDom_max.y *= cpOptScale.Value.x;

                m_vAnalUVDomain.SetMinMax(horDom_min, horDom_max);
            }
            // Rotation and translation are passed to the base transform after the cone fields are
            // scaled.
            base.Transform(crRotateNMove, cpOptScale);
        }

        public virtual void TransformPointToStartPlane(IwVector3d crPointToTransform, out IwVector3d rTransformedPoint,
            out int rlNumAngles, double[] adAnglesDeg)
        {
            // Finds the angle or angles of a point about the axis and also returns the point
            // turned into the start half-plane, the x–z half-plane at u = 0.
            IwVector3d t1 = m_vPosition.Origin;
            IwVector3d xpar = m_vPosition.ZAxis;
            IwVector3d xperp = m_vPosition.XAxis;

            double dDist;
            // Distance from the axis, used to detect points on it.
            IwGeometryUtilities.LinePointDistance(m_vPosition.Origin, xpar, crPointToTransform, out dDist);

            // The on-axis tolerance scales with the point's largest coordinate.
            double t_tol = 1.0e-10 * (1 + crPointToTransform.MaxDimension);

            // If point close to axis, do not change angle.
            if (dDist < t_tol)
            {
                // On the axis the angle is undefined, so both domain ends are returned and the
                // point is left as given.
                adAnglesDeg[0] = (m_vAnalUVDomain.Min.x);
                adAnglesDeg[1] = (m_vAnalUVDomain.Max.x);
                rTransformedPoint = crPointToTransform;
                rlNumAngles = (2);
                return;
            }

            IwVector3d cvec = crPointToTransform - t1;
            IwVector3d u1 = xperp;
            double offAngle;

            // For inside-out cones the angle is measured about the reversed axis; the axial term
            // of the result does not change because xpar appears twice there.
            if (InsideOutFlag)
            {
                xpar = -xpar;
            }

            // The signed angle from the x axis, which can be negative below.
            xpar.CCWAngleBetweenInRadians(u1, cvec, out offAngle);

            if (offAngle < 0.0)
            {
                // A negative angle within 10 degrees of zero can belong to either seam end, so up
                // to two candidates are kept.
                if (offAngle > -0.17453292519943295)   // 10.0 degress. Parameter boundary only, so larger tol. Also hardcode, can be smaller.
                {
                    double extra_angle = Math.Abs(180 * (offAngle) / Math.PI);
                    // Store both solutions (close to first one or close to end one).
                    rlNumAngles = (0);

                    // The start angle is a candidate when it is within 10 degrees once the
                    // overshoot is added. Example: overshoot 3, start 0 gives 0.
                    if ((StartAngleInDegrees + extra_angle) < 10.0)
                    {
                        adAnglesDeg[rlNumAngles] = (StartAngleInDegrees);
                        rlNumAngles++;
                    }
                    // The end is a candidate when it lies within 10 degrees of the wrapped angle,
                    // capped at the end. Example: −3 degrees with end 360 gives 357.
                    if ((360.0 - extra_angle - EndAngleInDegrees) < 10.0)   // End less than 360.0.
                    {
                        adAnglesDeg[rlNumAngles] = ((Math.Min(180.0 * (2.0 * Math.PI + offAngle) / Math.PI, EndAngleInDegrees)));
                        rlNumAngles++;
                    }
                }
                else
                {
                    // A larger negative angle wraps by a full turn, so −90 becomes 270.
                    rlNumAngles = (1);
                    adAnglesDeg[0] = (180.0 * (2.0 * Math.PI + offAngle) / Math.PI);
                }
            }
            else
            {
                // A positive angle is converted to degrees.
                double extra_angle = offAngle * 180 / Math.PI;
                // Below 10 degrees the point may sit near the start or near a 360 degree end.
                // Example: 5 degrees with domain 0..360 gives 5 and 360.
                if (Math.Abs(extra_angle) < 10.0)   // Small angle, so check overlap of boundaries.
                {
                    rlNumAngles = (0);

                    // The angle itself is used when past the start; otherwise the start is used if
                    // within 10 degrees.
                    if (StartAngleInDegrees < extra_angle)   // Start angle is less than ofset angle.
                    {
                        rlNumAngles = (1);
                        adAnglesDeg[0] = (extra_angle);
                    }
                    else if ((StartAngleInDegrees - extra_angle) < 10)
                    {
                        rlNumAngles = (1);
                        adAnglesDeg[0] = (StartAngleInDegrees);
                    }

                    // An end above 270 degrees plus the angle, within 10 degrees of wrapping
                    // round, is added as a second candidate.
                    if (EndAngleInDegrees > (extra_angle + 270.0))   // End greater 270.0
                    {
                        if ((360.0 - EndAngleInDegrees + extra_angle) < 10)   // Bigger than end angle.
                        {
                            adAnglesDeg[rlNumAngles] = (EndAngleInDegrees);
                            rlNumAngles++;
                        }
                    }
                }
                else
                {
                    rlNumAngles = (1);
                    adAnglesDeg[0] = (extra_angle);
                }
            }
            // vsua is the domain's angle range, and vsa the same range widened by 10 degrees on
            // each side for the acceptance tests.
            IwExtent1d vsua = new IwExtent1d(StartAngleInDegrees,
                EndAngleInDegrees);

            IwExtent1d vsa = vsua;

            // The 10 degree margin matches the seam window used above.
            vsa.ExpandAbsolute(10);

            // A second candidate outside the widened range is dropped; otherwise it is clamped
            // into the domain.
            if (rlNumAngles == 2)
            {
                if (!vsa.ContainsValue(adAnglesDeg[1]))
                {
                    rlNumAngles = (1);
                }
                else
                {
                    adAnglesDeg[1] = vsua.ClampValue(adAnglesDeg[1]);
                }
            }
            // A first candidate outside the range is replaced by the second if there is one,
            // otherwise no angle remains; inside, it is clamped.
            if (rlNumAngles > 0)
            {
                if (!vsa.ContainsValue(adAnglesDeg[0]))
                {
                    if (rlNumAngles == 2)
                    {
                        adAnglesDeg[0] = (adAnglesDeg[1]);
                        rlNumAngles = (1);
                    }
                    else
                    {
                        rlNumAngles = (0);
                    }
                }
                else
                {
                    adAnglesDeg[0] = (vsua.ClampValue(adAnglesDeg[0]));
                }
            }
            // The axial component is kept and the radial distance is laid along x. Example: axial
            // 4 and 3 from the axis give origin + 4·axis + 3·x.
            var p1 = xpar.Dot(cvec);
            var p2 = new IwVector3d();
            IwGeometryUtilities.VectorProjectToPlane(cvec, xpar, out p2);

            var d7 = p2.Length();

            rTransformedPoint = t1 + xpar * p1 + xperp * d7;
        }

        //   Specialization of Teltazo.Core.IwSurface::STEPInversion.
        public override void STEPInversion(
            IwPeriodicUVDomain crAnalUVDomain,
            IwVector3d crPointOnSurf,
            double d3DTolerance,
            out IwVector2d rdAnalUVParameter,
            out IwLocationType reLocation)
        {
            // Interior is kept unless the point is on the axis or two seam angles were found.
            reLocation = IwLocationType.Interior;

            int num_angles;
            double[] angles_array = new double[2];
            IwVector3d transform_point;
            transform_point = new IwVector3d();
            // The two-element array holds the up to two candidate angles.
            TransformPointToStartPlane(crPointOnSurf, out transform_point, out num_angles, angles_array);

            // A point that gives no angle in or near the domain trips the assertion.
            if (num_angles == 0)
            {
                IwAssert.Fails();
            }

            IwVector3d bot_point = m_vPosition.Origin;
            IwVector3d tcy_axis = m_vPosition.ZAxis;
            double axial_length;
            // axial_length is the point's projection along the z axis, and chk_dist its squared
            // distance from the axis.
            IwGeometryUtilities.LineClosestPoint(bot_point, tcy_axis, crPointOnSurf, out axial_length);
            double chk_dist = (bot_point
                    + axial_length * (tcy_axis)).DistanceBetweenSquared(crPointOnSurf);

            rdAnalUVParameter.x = angles_array[0];
            // The second candidate is preferred unless it is essentially 360. Example: candidates
            // 0 and 357 give 357, while 5 and 360 give 5.
            if (num_angles > 1)
            {
                if (angles_array[1] < 359.999999999999)
                {
                    rdAnalUVParameter.x = angles_array[1];
                }
            }

            // Check for degenerate cone.
            if (chk_dist < d3DTolerance * d3DTolerance)
            {
                // Squared distance is compared with squared tolerance, so a point on the axis
                // counts as a pole.
                reLocation = IwLocationType.Pole;
            }
            else if (num_angles == 2)
            {
                // Two surviving candidates mark the point as lying on the u seam.
                reLocation = IwLocationType.USeam;
            }

            // v is the axial distance from the origin, not offset by the domain's lower v.
            rdAnalUVParameter.y = axial_length;
        }

        //   Specialization of Teltazo.Core.IwSurface::SwapUV.
        public override void SwapUV()
        {
            // The base call flips the swap flag.
            base.SwapUV();   // Flips the flag, true -> false or false -> true.
            var tr = new IwAxis2Placement(false);   // Identity matrix.

            // With a null scale Transform skips its scaling branch and only the base transform
            // runs, with an identity placement.
            Transform(tr, null);
        }

        //   Specialization of Teltazo.Core.IwSurface::TrimWithDomain.
        public override void TrimWithDomain(IwExtent2d rTrimDomain)
        {
            var v_original_uvdomain = NaturalUVDomain;

            // The trim must lie inside the current domain; otherwise the assertion trips.
            if (!rTrimDomain.IsContainedBy(v_original_uvdomain))
            {
                IwAssert.Fails();
            }
            // A trim that also contains the domain is the same domain, and nothing changes.
            if (v_original_uvdomain.IsContainedBy(rTrimDomain))
            {
                return;
            }

            IwVector2d v_min, v_max;
            IwExtent2d v_orig_rtrimDomain = rTrimDomain;
            // Corners are converted into analytic parameters; if that changes the extent, they are
            // found again from 3D points below.
            ConvertUVFromNURBSToSTEP(rTrimDomain.Min, out v_min);
            ConvertUVFromNURBSToSTEP(rTrimDomain.Max, out v_max);

            rTrimDomain = new IwExtent2d(v_min, v_max);

            // Mutual containment tests equality, so any change from the conversion leads to the
            // inversion path.
            if (!rTrimDomain.IsContainedBy(v_orig_rtrimDomain)
                || !v_orig_rtrimDomain.IsContainedBy(rTrimDomain))
            {
                IwVector3d vmin, vmax;
                vmin = new IwVector3d();
                vmax = new IwVector3d();
                EvaluatePoint(rTrimDomain.Min, out vmin);
                EvaluatePoint(rTrimDomain.Max, out vmax);

                //   This is an inverse operation, so use a tolerance
                var vtolerance = 1.0e-06 * (1 + vmin.MaxDimension + vmax.MaxDimension);

                // Try to map angular domain back to surface.

                IwLocationType vlocation;
                IwVector2d this_new;
                // The lower corner is inverted; a seam or pole result puts its angle at 0.
                STEPInversion(m_vAnalUVDomain, vmin, vtolerance, out this_new, out vlocation);
                if (vlocation == IwLocationType.Pole
                     || vlocation == IwLocationType.USeam)
                {
                    this_new.x = 0.0;
                }
                v_min = this_new;

                // The upper corner is inverted; a seam or pole result puts its angle at 360, so a
                // full range survives.
                STEPInversion(m_vAnalUVDomain, vmax, vtolerance, out this_new, out vlocation);
                if (vlocation == IwLocationType.Pole
                     || vlocation == IwLocationType.USeam)
                {
                    this_new.x = 360.0;
                }
                v_max = this_new;
            }

            // The origin moves up by the amount the new lower v exceeds the old one, and the
            // bottom radius follows the slope.
            var sheigher = v_min.y - m_vAnalUVDomain.Min.y;
            IwVector3d new_bottom_point = m_vPosition.Origin + sheigher * m_vPosition.ZAxis;
            m_vPosition.SetCanonical(new_bottom_point, m_vPosition.XAxis, m_vPosition.YAxis);
            // Example: v 0..10, bottom 10, semi-angle 45, trim v 2..8 moves the origin by 2 and
            // makes the bottom radius 12.
            m_dBotRadius += sheigher * Math.Tan(IwMath.DegreesToRadians(m_dSemiAngle));

            // The v range is shifted back to start at 0 only when the old minimum v was exactly 0.
            if (m_vAnalUVDomain.Min.y == 0.0)
            {
                // Continuing the example, v 2..8 becomes 0..6, so v still counts from the moved
                // origin.
                v_max.y -= v_min.y;
                v_min.y = 0.0;
            }

            // Inverted u bounds, possible after seam handling, are swapped into order.
            if (v_min.x > v_max.x)
            {
                double t2 = v_min.x;
                v_min.x = v_max.x;
                v_max.x = t2;
            }

            m_vAnalUVDomain.SetMinMax(v_min, v_max);
        }

        //   Number of u and v spans needed to meet the tessellation criteria.
        internal override void GetCacheDimensions(A.TessellationTolerances criteria, out int numUSpans, out int numVSpans)
        {
            // Works out how many u spans meet the angle and chord-height tolerances, then adjusts
            // for side-length limits.
            double topRadius = TopRadius;
            double botRadius = BottomRadius;
            double maxAngle = criteria.AngleInRadians;
            double chordHeight = criteria.ChordHeight;
            // Tells which end circle is larger for the arc-length checks.
            bool topIsLarger = topRadius > botRadius;

            double angleStepDeg;
            // A zero angle tolerance gives a huge step so that only the chord limit counts.
            if (maxAngle == 0.0)
            {
                angleStepDeg = 1.7976931348623158e+307;
            }
            else
            {
                angleStepDeg = maxAngle * 180.0 / Math.PI;
            }

            // A chord height above the larger radius is treated as no limit.
            double maxRadius = Math.Max(botRadius, topRadius);
            if (chordHeight > maxRadius)
            {
                chordHeight = 0.0;
            }
            // Angle of a chord whose sag equals chordHeight on the larger circle. Example: R 10, h
            // 0.5 gives about 36.4 degrees.
            double chordAngle = 2.0 * Math.Acos((maxRadius - chordHeight) / maxRadius);

            double chordStepDeg;
            if (chordHeight == 0.0)
            {
                chordStepDeg = 1.7976931348623158e+307;
            }
            else
            {
                chordStepDeg = chordAngle * 180.0 / Math.PI;
            }

            double uRange = NaturalUVDomain.DiagonalVector.x;
            double vRange = NaturalUVDomain.DiagonalVector.y;

            // Example: 360 degree span with steps 15 and 36.4 gives 24 spans; with both limits off
            // the span count is 1.
            numUSpans = (int)Math.Ceiling(uRange / Math.Min(angleStepDeg, chordStepDeg));
            // v starts as one span; only side-length limits split it.
            numVSpans = 1;

            // Without side-length criteria the counts are final.
            if (criteria.MaximumSideLength3D == 0.0
                && criteria.MinimumSideLength3D == 0.0
                && criteria.MinimumSideLengthRatioUV == 0.0)
            {
                return;
            }

            if (criteria.MinimumSideLength3D != 0.0)
            {
                // The minimum side must not exceed the smaller circle's circumference.
                IwAssert.IsTrue(criteria.MinimumSideLength3D <= Math.Min(botRadius, topRadius) * Math.PI * 2.0);
            }

            double vStep = vRange / numVSpans;
            double uStep = uRange / numUSpans;
            double degToRad = 0.017453292519943295;

            // Example: smaller radius 2, 15 degree step gives an arc of 0.52; minimum 1 widens the
            // step to about 28.6, giving 13 spans.
            if (criteria.MinimumSideLength3D != 0.0)
            {
                double smallArc;
                if (topIsLarger)
                {
                    smallArc = BottomRadius * (uStep * degToRad);
                }
                else
                {
                    smallArc = TopRadius * (uStep * degToRad);
                }
                if (smallArc < criteria.MinimumSideLength3D)
                {
                    double newStep = uStep * criteria.MinimumSideLength3D / smallArc;
                    numUSpans = (int)Math.Ceiling(uRange / newStep);
                    uStep = uRange / numUSpans;
                }
            }

            if (criteria.MaximumSideLength3D != 0.0)
            {
                double largeArc;
                if (topIsLarger)
                {
                    largeArc = TopRadius * (uStep * degToRad);
                }
                else
                {
                    largeArc = BottomRadius * (uStep * degToRad);
                }
                // The longest arc lies on the larger circle. The span count is only recomputed
                // here when that arc is longer than the maximum side, which narrows the step and
                // so raises the count.
                if (largeArc > criteria.MaximumSideLength3D)
                {
                    // Example: larger radius 20, 15 degree step gives an arc of 5.24; maximum 2
                    // narrows the step to about 5.7, giving 63 spans.
                    double newStep = uStep * criteria.MaximumSideLength3D / largeArc;
                    numUSpans = (int)Math.Ceiling(uRange / newStep);
                }
            }

            // The generator is longer than its axial span. Example: v step 10, semi-angle 30 gives
            // 11.547.
            double slantLength = vStep / Math.Cos(m_dSemiAngle * degToRad);
            double maxLength;
            if (criteria.MaximumSideLength3D == 0.0)
            {
                maxLength = slantLength;
            }
            else
            {
                maxLength = criteria.MaximumSideLength3D;
            }

            // The side length is clamped between the minimum and maximum. Example: slant 11.547
            // with maximum 3 gives v step 2.598 and 4 spans.
            double sideLength = Math.Max(criteria.MinimumSideLength3D, Math.Min(maxLength, slantLength));
            if (sideLength != slantLength)
            {
                double newVStep = vRange * sideLength / slantLength;
                numVSpans = (int)Math.Ceiling(vRange / newVStep);
            }

            // The span ratio caps both counts at the whole part of its reciprocal, so 0.1 allows
            // 10.
            if (criteria.MinimumSideLengthRatioUV != 0.0)
            {
                int maxSpans = (int)(1.0 / criteria.MinimumSideLengthRatioUV);
                numUSpans = Math.Min(numUSpans, maxSpans);
                numVSpans = Math.Min(numVSpans, maxSpans);
            }
        }

        //   Fill the boxes of the surface cache nodes.
        internal override void CreateCache(IwSurfaceCacheRef cache, bool doNormalBox, bool doPseudoBox, bool doPolarBox)
        {
            int numU = cache.NumberUSpans;
            int numV = cache.NumberVSpans;
            // The arrays hold two points per u span plus the closing end point (2·numU+1) and one
            // normal per span boundary (numU+1). The points are only filled when m_bOptimize is
            // set; otherwise the normals are filled for each node below.
            IwVector3d[] edgePoints = new IwVector3d[numU * 2 + 1];
            IwVector3d[] edgeNormals = new IwVector3d[numU + 1];

            // With optimisation only one row of points is evaluated, and the rest is found by
            // stepping toward the apex.
            if (m_bOptimize)
            {
                // Sample along the edge that is not degenerate.
                double vEdge = 0.0;
                // With a zero bottom radius the bottom row is the apex, so the top row is sampled
                // instead.
                if (IwMath.IsZero(m_dBotRadius))
                {
                    vEdge = 1.0;
                }
                for (int iu = 0; iu < numU; iu++)
                {
                    // Nodes are stored column by column, u major; for the apex case the top node
                    // of each column is read.
                    int nodeIndex = iu * numV;
                    if (IwMath.IsZero(m_dBotRadius))
                    {
                        nodeIndex += numV - 1;
                    }
                    IwTreeNodeRef<int> node = cache.Tree.GetTreeNode(nodeIndex);
                    // The node's data indexes the span's UV domain.
                    IwExtent2d spanDomain = cache.GetAuxUVDomain(node.m_pData);
                    if (doNormalBox | doPseudoBox)
                    {
                        // Each span stores its start and midpoint; the end is added only for the
                        // last, since each span's end is the next span's start.
                        EvaluatePoint(spanDomain.Evaluate(0.0, vEdge), out edgePoints[iu * 2]);
                        EvaluatePoint(spanDomain.Evaluate(0.5, vEdge), out edgePoints[iu * 2 + 1]);
                        if (iu == numU - 1)
                        {
                            EvaluatePoint(spanDomain.Evaluate(1.0, vEdge), out edgePoints[iu * 2 + 2]);
                        }
                    }
                    // Normals at span starts, plus the final end, give each column its two
                    // boundary normals.
                    if (doPolarBox)
                    {
                        EvaluateNormal(spanDomain.Evaluate(0.0, vEdge), false, false, out edgeNormals[iu]);
                        if (iu == numU - 1)
                        {
                            EvaluateNormal(spanDomain.Evaluate(1.0, vEdge), false, false, out edgeNormals[iu + 1]);
                        }
                    }
                }
            }

            // Degree semi-angle converted for the tangent below.
            double semiAngleRad = m_dSemiAngle * Math.PI / 180.0;
            IwVector3d bottomStart = new IwVector3d();
            IwVector3d bottomEnd = new IwVector3d();
            IwVector3d bottomMid = new IwVector3d();
            IwVector3d topStart = new IwVector3d();
            IwVector3d topMid = new IwVector3d();
            IwVector3d topEnd = new IwVector3d();

            // Distance from the origin to the apex along the axis.
            double apexDistance = -m_dBotRadius / Math.Tan(semiAngleRad);
            // apexDistance is the apex's axial position from the origin. Example: bottom 10,
            // semi-angle 45 gives −10, so the apex lies 10 below; a cylinder gives an infinite
            // value.
            IwVector3d apex = m_vPosition.Origin + apexDistance * m_vPosition.ZAxis;
            IwVector3d startStep = new IwVector3d();
            IwVector3d midStep = new IwVector3d();
            IwVector3d endStep = new IwVector3d();

            // For a cylinder each step is an equal share of Height along the axis.
            if (double.IsInfinity(apexDistance))
            {
                IwVector3d axisStep = m_vPosition.ZAxis * (Height / numV);
                endStep = axisStep;
                midStep = axisStep;
                startStep = axisStep;
            }

            for (int iu = 0; iu < numU; iu++)
            {
                IwVector3d edgeStart = edgePoints[iu * 2];
                IwVector3d edgeMid = edgePoints[iu * 2 + 1];
                IwVector3d edgeEnd = edgePoints[iu * 2 + 2];

                // A zero distance means the apex is at the origin; Height is used instead, giving
                // a ratio of 1/numV from the top edge toward the apex.
                if (IwMath.IsZero(apexDistance))
                {
                    apexDistance = Height;
                }
                // Each step is a fraction of the vector from the edge point to the apex. Example:
                // Height 10, numV 2, distance −10 gives a ratio of −0.5, so each step moves 5 away
                // from the apex.
                if (!double.IsInfinity(apexDistance))
                {
                    double ratio = Height / (numV * apexDistance);
                    startStep = (apex - edgeStart) * ratio;
                    midStep = (apex - edgeMid) * ratio;
                    endStep = (apex - edgeEnd) * ratio;
                }

                for (int iv = 0; iv < numV; iv++)
                {
                    int nodeIndex = iu * numV + iv;
                    IwTreeNodeRef<int> node = cache.Tree.GetTreeNode(nodeIndex);
                    IwVector3d bottomBulge, topBulge;

                    if (m_bOptimize)
                    {
                        double stepCount = iv;
                        // With an apex at the bottom the points run from the apex outward,
                        // otherwise from the sampled edge upward.
                        if (IwMath.IsZero(m_dBotRadius))
                        {
                            bottomStart = apex - startStep * stepCount;
                            bottomMid = apex - midStep * stepCount;
                            bottomEnd = apex - endStep * stepCount;
                            topEnd = bottomEnd - endStep;
                            topMid = bottomMid - midStep;
                            topStart = bottomStart - startStep;
                        }
                        else
                        {
                            // Node iv starts iv steps from the edge and ends one step later.
                            bottomStart = edgeStart + startStep * stepCount;
                            bottomMid = edgeMid + midStep * stepCount;
                            bottomEnd = edgeEnd + endStep * stepCount;
                            topEnd = bottomEnd + endStep;
                            topMid = bottomMid + midStep;
                            topStart = bottomStart + startStep;
                        }
                    }
                    else
                    {
                        // Without optimisation six points are evaluated per node from its own span
                        // domain.
                        IwExtent2d spanDomain = cache.GetAuxUVDomain(node.m_pData);
                        EvaluatePoint(spanDomain.Evaluate(0.0, 0.0), out bottomStart);
                        EvaluatePoint(spanDomain.Evaluate(0.0, 1.0), out topStart);
                        EvaluatePoint(spanDomain.Evaluate(0.5, 0.0), out bottomMid);
                        EvaluatePoint(spanDomain.Evaluate(0.5, 1.0), out topMid);
                        EvaluatePoint(spanDomain.Evaluate(1.0, 0.0), out bottomEnd);
                        EvaluatePoint(spanDomain.Evaluate(1.0, 1.0), out topEnd);
                        // The normals are taken at mid-height on the two u boundaries and
                        // overwrite the column's entries for each node.
                        if (doPolarBox)
                        {
                            EvaluateNormal(spanDomain.Evaluate(0.0, 0.5), false, false, out edgeNormals[iu]);
                            EvaluateNormal(spanDomain.Evaluate(1.0, 0.5), false, false, out edgeNormals[iu + 1]);
                        }
                    }

                    // The bulge is the arc midpoint minus the chord midpoint; adding it to the
                    // chord ends widens the box to cover the arc's outward bow.
                    bottomBulge = bottomMid - (bottomEnd + bottomStart) / 2.0;
                    topBulge = topMid - (topEnd + topStart) / 2.0;

                    // The normal box holds the corners plus the bulge-shifted corners of both
                    // rows.
                    if (doNormalBox)
                    {
                        IwExtent3d box = new IwExtent3d(bottomStart);
                        box.AddPoint3d(bottomStart + bottomBulge);
                        box.AddPoint3d(bottomEnd);
                        box.AddPoint3d(bottomEnd + bottomBulge);
                        box.AddPoint3d(topStart);
                        box.AddPoint3d(topStart + topBulge);
                        box.AddPoint3d(topEnd);
                        box.AddPoint3d(topEnd + topBulge);
                        cache.Tree.SetNodeBBox(nodeIndex, box);
                    }

                    // The pseudo box is aligned with the u chord and the v direction.
                    if (doPseudoBox)
                    {
                        IwPseudoBox pseudoBox = new IwPseudoBox();
                        IwVector3d uDir = new IwVector3d();
                        // At an apex the bottom chord collapses, so the top chord gives the u
                        // direction.
                        if (bottomStart.DistanceBetweenSquared(bottomEnd) < 1e-24)
                        {
                            uDir = topStart - topEnd;
                        }
                        else
                        {
                            uDir = bottomStart - bottomEnd;
                        }
                        IwVector3d vDir = bottomStart - topStart;
                        // A degenerate u direction leaves a reset pseudo box instead of a basis.
                        if (uDir.LengthSquared() > 1e-12)
                        {
                            IwVector3d xAxis, yAxis, zAxis;
                            uDir.MakeUnitOrthoVectors(vDir, out xAxis, out yAxis, out zAxis);
                            pseudoBox.SetBasis(xAxis, yAxis, zAxis);
                        }
                        else
                        {
                            pseudoBox.Init();
                        }
                        // Empty intervals let the eight added points set the box's extent.
                        IwExtent1d emptyInterval = new IwExtent1d();
                        emptyInterval.Init();
                        pseudoBox.SetIntervals(emptyInterval, emptyInterval, emptyInterval);
                        pseudoBox.AddPoint3d(bottomStart);
                        pseudoBox.AddPoint3d(bottomStart + bottomBulge);
                        pseudoBox.AddPoint3d(bottomEnd);
                        pseudoBox.AddPoint3d(bottomEnd + bottomBulge);
                        pseudoBox.AddPoint3d(topStart);
                        pseudoBox.AddPoint3d(topStart + topBulge);
                        pseudoBox.AddPoint3d(topEnd);
                        pseudoBox.AddPoint3d(topEnd + topBulge);
                        cache.SetNodePseudoBox(nodeIndex, pseudoBox);
                    }

                    if (doPolarBox)
                    {
                        IwPolarBox polarBox = new IwPolarBox();
                        // The polar box for a node is made from the normals at the two u
                        // boundaries of its column. Without m_bOptimize they are evaluated for
                        // each node.
                        polarBox.AddVector3d(edgeNormals[iu]);
                        polarBox.AddVector3d(edgeNormals[iu + 1]);
                        cache.SetNodePolarBox(nodeIndex, polarBox);
                    }
                }
            }
        }

        //   Specialization of Teltazo.Core.IwSurface::CalculateBoundingBox.
        public override void CalculateBoundingBox(
            IwExtent2d crUVDomain,
            bool bDoNormalBox,
            ref IwExtent3d pNormalBox,
            bool bDoPseudoBox,
            ref IwPseudoBox pPseudoBox,
            bool bDoPolarBox,
            ref IwPolarBox pPolarBox)
        {
            // Boxes the surface over the given domain, using circle-bounding squares when more
            // than half a turn is covered and sampled spans otherwise.
            double full_circle = 360.0;
            IwVector2d uv_diag = crUVDomain.DiagonalVector;

            // The test passes when the u span is more than 180 degrees from a full turn's
            // complement. Example: 270 degrees gives 90, under 180, so whole end circles are
            // boxed.
            if (Math.Abs(full_circle - uv_diag.x) < 180.0)   // More than half way round, so box the end circles.
            {
                if (bDoNormalBox | bDoPseudoBox)
                {
                    // The bottom circle is at the domain's lower v, with radius from the same
                    // slope rule.
                    IwVector3d bot_centre = Position.Origin + crUVDomain.Min.y * Position.ZAxis;
                    double bot_rad = m_dBotRadius + Math.Tan(IwMath.DegreesToRadians(m_dSemiAngle)) * crUVDomain.Min.y;
                    // The four corners ±(x ± y)·r bound a square round the circle.
                    IwVector3d[] bot_corners = new IwVector3d[]
                    {
                        bot_centre + bot_rad * -(Position.XAxis + Position.YAxis),
                        bot_centre + bot_rad * (Position.XAxis - Position.YAxis),
                        bot_centre + bot_rad * (Position.YAxis - Position.XAxis),
                        bot_centre + bot_rad * (Position.XAxis + Position.YAxis)
                    };

                    // The top circle sits at the v span of the domain above the bottom circle, and
                    // its radius is taken at the domain's upper v.
                    IwVector3d top_centre = bot_centre + crUVDomain.DiagonalVector.y * Position.ZAxis;
                    double top_rad = m_dBotRadius + Math.Tan(IwMath.DegreesToRadians(m_dSemiAngle)) * crUVDomain.Max.y;
                    IwVector3d[] top_corners = new IwVector3d[]
                    {
                        top_centre + top_rad * -(Position.XAxis + Position.YAxis),
                        top_centre + top_rad * (Position.XAxis - Position.YAxis),
                        top_centre + top_rad * (Position.YAxis - Position.XAxis),
                        top_centre + top_rad * (Position.XAxis + Position.YAxis)
                    };

                    // The normal box is reset and filled with the eight square corners.
                    if (bDoNormalBox)
                    {
                        pNormalBox.Init();
                        for (int i = 0; i < 4; i++)
                        {
                            pNormalBox.AddPoint3d(bot_corners[i]);
                            pNormalBox.AddPoint3d(top_corners[i]);
                        }
                    }

                    if (bDoPseudoBox)
                    {
                        // The pseudo box is aligned with two square edges; a zero radius leaves it
                        // reset.
                        IwVector3d dir1 = bot_corners[1] - bot_corners[0];
                        IwVector3d dir2 = bot_corners[2] - bot_corners[0];
                        if (dir1.LengthSquared() > 1e-12)
                        {
                            IwVector3d xAxis, yAxis, zAxis;
                            dir1.MakeUnitOrthoVectors(dir2, out xAxis, out yAxis, out zAxis);
                            pPseudoBox.SetBasis(xAxis, yAxis, zAxis);
                        }
                        else
                        {
                            pPseudoBox.Init();
                        }
                        for (int i = 0; i < 4; i++)
                        {
                            pPseudoBox.AddPoint3d(bot_corners[i]);
                            pPseudoBox.AddPoint3d(top_corners[i]);
                        }
                    }
                }

                if (bDoPolarBox)
                {
                    pPolarBox = new IwPolarBox();
                    IwVector3d normal = new IwVector3d();
                    // Normals are taken only along the mid-height row (v = 0.5) at u fractions 0,
                    // 0.3 and 0.99. The polar box is therefore built from three samples and not
                    // from the whole sweep.
                    EvaluateNormal(crUVDomain.Evaluate(0.0, 0.5), false, false, out normal);
                    pPolarBox.AddVector3d(normal);
                    EvaluateNormal(crUVDomain.Evaluate(0.3, 0.5), false, false, out normal);
                    pPolarBox.AddVector3d(normal);
                    EvaluateNormal(crUVDomain.Evaluate(0.99, 0.5), false, false, out normal);
                    pPolarBox.AddVector3d(normal);
                }
                // The sampled path below is not used when the full-circle squares apply.
                return;
            }

            IwVector3d bot_start = new IwVector3d();
            IwVector3d bot_end = new IwVector3d();
            IwVector3d bot_mid = new IwVector3d();
            IwVector3d top_mid = new IwVector3d();
            IwVector3d top_start = new IwVector3d();
            IwVector3d top_end = new IwVector3d();

            // Six points: the two ends and midpoint of the bottom and top u edges.
            if (bDoNormalBox | bDoPseudoBox)
            {
                EvaluatePoint(crUVDomain.Evaluate(0.0, 0.0), out bot_start);
                EvaluatePoint(crUVDomain.Evaluate(0.0, 1.0), out top_start);
                EvaluatePoint(crUVDomain.Evaluate(0.5, 0.0), out bot_mid);
                EvaluatePoint(crUVDomain.Evaluate(0.5, 1.0), out top_mid);
                EvaluatePoint(crUVDomain.Evaluate(1.0, 0.0), out bot_end);
                EvaluatePoint(crUVDomain.Evaluate(1.0, 1.0), out top_end);
            }

            // Each bulge is the arc midpoint minus the chord midpoint, added to the chord ends to
            // cover the bow.
            IwVector3d bot_bulge = bot_mid - (bot_end + bot_start) / 2.0;
            IwVector3d top_bulge = top_mid - (top_end + top_start) / 2.0;

            if (bDoNormalBox)
            {
                pNormalBox.Init();
                pNormalBox.AddPoint3d(bot_start);
                pNormalBox.AddPoint3d(bot_start + bot_bulge);
                pNormalBox.AddPoint3d(bot_end);
                pNormalBox.AddPoint3d(bot_end + bot_bulge);
                pNormalBox.AddPoint3d(top_start);
                pNormalBox.AddPoint3d(top_start + top_bulge);
                pNormalBox.AddPoint3d(top_end);
                pNormalBox.AddPoint3d(top_end + top_bulge);
            }

            if (bDoPseudoBox)
            {
                // The pseudo box is reset before its basis, and a basis is set only for a u
                // direction longer than 1e-6.
                pPseudoBox.Init();
                IwVector3d u_dir = new IwVector3d();
                if (bot_start.DistanceBetweenSquared(bot_end) < 1e-24)
                {
                    u_dir = top_start - top_end;
                }
                else
                {
                    u_dir = bot_start - bot_end;
                }
                IwVector3d v_dir = bot_start - top_start;
                if (u_dir.LengthSquared() > 1e-12)
                {
                    IwVector3d xAxis, yAxis, zAxis;
                    u_dir.MakeUnitOrthoVectors(v_dir, out xAxis, out yAxis, out zAxis);
                    pPseudoBox.SetBasis(xAxis, yAxis, zAxis);
                }
                pPseudoBox.AddPoint3d(bot_start);
                pPseudoBox.AddPoint3d(bot_start + bot_bulge);
                pPseudoBox.AddPoint3d(bot_end);
                pPseudoBox.AddPoint3d(bot_end + bot_bulge);
                pPseudoBox.AddPoint3d(top_start);
                pPseudoBox.AddPoint3d(top_start + top_bulge);
                pPseudoBox.AddPoint3d(top_end);
                pPseudoBox.AddPoint3d(top_end + top_bulge);
            }

            if (bDoPolarBox)
            {
                pPolarBox = new IwPolarBox();
                IwVector3d normal = new IwVector3d();
                EvaluateNormal(crUVDomain.Evaluate(0.0, 0.5), false, false, out normal);
                pPolarBox.AddVector3d(normal);
                EvaluateNormal(crUVDomain.Evaluate(0.3, 0.5), false, false, out normal);
                pPolarBox.AddVector3d(normal);
                EvaluateNormal(crUVDomain.Evaluate(0.99, 0.5), false, false, out normal);
                pPolarBox.AddVector3d(normal);
            }
        }

        //   Specialization of Teltazo.Core.IwSurface::CalculateContinuities.
        public override void CalculateContinuities(
            IwSrfParamType eSurfParam,
            out IwContinuityType reMinContinuityInSurfaceKnot,
            IwTArray<IwContinuityType> rContinuitiesAtKnots)
        {
            // The surface is smooth inside its domain; only the domain ends can be discontinuous.
            reMinContinuityInSurfaceKnot = IwContinuityType.MathContinuity1And2;

            // In u the start is smooth only at 0 and the end only at 360, where the surface
            // closes. Example: 30..360 makes the start discontinuous.
            if (eSurfParam == IwSrfParamType.UDirection)
            {
                // Smooth at the ends only if the cone is closed around.
                if (NaturalUVDomain.Min.x > 0.0)
                {
                    rContinuitiesAtKnots.Add(IwContinuityType.Discontinuous);
                    reMinContinuityInSurfaceKnot = IwContinuityType.Discontinuous;
                }
                else
                {
                    rContinuitiesAtKnots.Add(IwContinuityType.MathContinuity1And2);
                }

                // An end short of 360 leaves an open edge, marked discontinuous.
                if (NaturalUVDomain.Max.x < 360.0)
                {
                    rContinuitiesAtKnots.Add(IwContinuityType.Discontinuous);
                    reMinContinuityInSurfaceKnot = IwContinuityType.Discontinuous;
                }
                else
                {
                    rContinuitiesAtKnots.Add(IwContinuityType.MathContinuity1And2);
                }
                return;
            }

            // In v both ends are discontinuous, since the cone never closes along its axis.
            rContinuitiesAtKnots.Add(IwContinuityType.Discontinuous);
            rContinuitiesAtKnots.Add(IwContinuityType.Discontinuous);
            reMinContinuityInSurfaceKnot = IwContinuityType.Discontinuous;
        }
    }
}
