/*
 * Builds evaluation-only IwSurface objects that turn the STEP (u, v) parameters of a PCURVE's
 * basis surface into 3D points, and projects 3D points back into those parameters. Create chooses
 * a closed-form evaluator for planes, cylinders, cones, spheres, tori, linear extrusions and
 * revolutions, and otherwise wraps the surface built by Face.CreateIwSurface; every result is a
 * nested PointSurface that may own and dispose a generated curve or surface. Project inverts the
 * same parameterisations: analytically for elementary surfaces, through ProjectExtrusion for
 * extrusions, or through the backing surface's ClosestPoint. It then moves periodic parameters to
 * the period nearest nearUV, using GetParameterPeriods. Angle parameters use the file's units:
 * "DEGREE" (in any case) scales by π/180, and any other value, null included, means radians.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Surface;

    /// <summary>Temporary, evaluation-only surface wrapper for STEP PCURVE parameter transforms.</summary>
    internal static class StepPCurveSurface
    {
        #region Internal methods

        /// <summary>
        /// Returns a point-only surface; derivative requests throw in PointSurface.Evaluate. The
        /// bounds argument is used only on the B-spline and complex-entity path, and angleUnits
        /// also reaches Face.CreateIwSurface there.
        /// </summary>
        internal static IwSurface Create(StepEntity basisSurface, IwExtent3d bounds, string angleUnits)
        {
            if (basisSurface == null)
            {
                throw new InvalidDataException("A STEP PCURVE has no basis surface.");
            }

            // Multiplier from file angle units to radians, e.g. 90 in degrees gives 90 × π/180 =
            // π/2.
            var radiansPerUnit = string.Equals(angleUnits, "DEGREE", StringComparison.OrdinalIgnoreCase) ? Math.PI / 180.0 : 1.0;
            if (basisSurface is ElementarySurface elementary)
            {
                // GetPlacement throws when the placement has no location, so every elementary
                // surface needs one.
                var placement = GetPlacement(elementary.Position);
                var origin = placement.Origin;
                var xAxis = placement.XAxis;
                var yAxis = placement.YAxis;
                var zAxis = placement.ZAxis;

                if (basisSurface is Plane)
                {
                    // Plane parameters are plain lengths along the placement axes: uv (2, 3) gives
                    // origin + 2·x + 3·y.
                    return new PointSurface(basisSurface, uv => origin + (uv.x * xAxis) + (uv.y * yAxis));
                }

                if (basisSurface is CylindricalSurface cylinder)
                {
                    return new PointSurface(basisSurface, uv =>
                    {
                        // Only u is an angle; v is an unscaled distance along the axis. With
                        // radius 5 and u = 90 degrees the point is origin + 5·y + v·z.
                        var angle = uv.x * radiansPerUnit;
                        return origin + (cylinder.Radius * ((Math.Cos(angle) * xAxis) + (Math.Sin(angle) * yAxis))) + (uv.y * zAxis);
                    });
                }

                if (basisSurface is ConicalSurface cone)
                {
                    // The slope is computed once, outside the evaluator; the semi-angle is read in
                    // the file's angle units.
                    var slope = Math.Tan(cone.SemiAngle * radiansPerUnit);
                    return new PointSurface(basisSurface, uv =>
                    {
                        var angle = uv.x * radiansPerUnit;
                        // The radius grows linearly with v, e.g. radius 2, semi-angle 45 degrees,
                        // v = 3 gives radius 5. For v below −Radius/slope the radius is negative,
                        // which Project handles by turning the angle half a turn.
                        return origin + ((cone.Radius + (uv.y * slope)) * ((Math.Cos(angle) * xAxis) + (Math.Sin(angle) * yAxis))) + (uv.y * zAxis);
                    });
                }

                if (basisSurface is SphericalSurface sphere)
                {
                    return new PointSurface(basisSurface, uv =>
                    {
                        var longitude = uv.x * radiansPerUnit;
                        var latitude = uv.y * radiansPerUnit;
                        // Latitude is measured from the placement's xy-plane, so v = 90 degrees
                        // reaches the pole at origin + Radius·z whatever u is.
                        return origin + (sphere.Radius * ((Math.Cos(latitude) * ((Math.Cos(longitude) * xAxis) + (Math.Sin(longitude) * yAxis))) + (Math.Sin(latitude) * zAxis)));
                    });
                }

                if (basisSurface is ToroidalSurface torus)
                {
                    return new PointSurface(basisSurface, uv =>
                    {
                        var longitude = uv.x * radiansPerUnit;
                        var latitude = uv.y * radiansPerUnit;
                        // The tube centre runs on a circle of MajorRadius; v = 0 lies on the outer
                        // equator at MajorRadius + MinorRadius from the axis.
                        return origin + (((torus.MajorRadius + (torus.MinorRadius * Math.Cos(latitude))) * ((Math.Cos(longitude) * xAxis) + (Math.Sin(longitude) * yAxis))) + (torus.MinorRadius * Math.Sin(latitude) * zAxis));
                    });
                }
            }

            if (basisSurface is SurfaceOfLinearExtrusion extrusion)
            {
                // GetVector keeps the vector's magnitude, so v counts multiples of the full
                // extrusion vector rather than unit lengths.
                var direction = GetVector(extrusion.ExtrudedDirection);
                // ownedCurve stays null for lines and conics; for other generators it is a created
                // curve that the PointSurface takes over and disposes.
                var evaluateCurve = CreateCurveEvaluator(extrusion.SweptCurve, radiansPerUnit, out var ownedCurve);
                // u follows the swept curve, so curveParameter marks the u direction as the one
                // whose knots come from that curve.
                return new PointSurface(basisSurface, uv => evaluateCurve(uv.x) + (uv.y * direction), ownedCurve, curveParameter: IwSrfParamType.UDirection);
            }

            if (basisSurface is SurfaceOfRevolution revolution)
            {
                var axis = revolution.AxisPosition;
                if (axis?.Location == null)
                {
                    throw new InvalidDataException($"STEP surface #{basisSurface.Id} has no revolution axis location.");
                }

                var origin = axis.Location.ToIwVector3d();
                // A missing axis direction falls back to +Z; a zero or non-finite one throws in
                // Normalize.
                var axisDirection = Normalize(axis.Axis?.ToIwVector3d() ?? new IwVector3d(0.0, 0.0, 1.0));
                var evaluateCurve = CreateCurveEvaluator(revolution.SweptCurve, radiansPerUnit, out var ownedCurve);
                // u is the rotation angle and v the swept curve's own parameter, the reverse of
                // the extrusion case.
                return new PointSurface(basisSurface, uv =>
                {
                    var angle = uv.x * radiansPerUnit;
                    var offset = evaluateCurve(uv.y) - origin;
                    // Rotates the curve point about the axis by Rodrigues' formula (axisDirection
                    // * offset is the cross product); at angle 0 the curve point comes back
                    // unchanged.
                    return origin + (Math.Cos(angle) * offset) + ((1.0 - Math.Cos(angle)) * offset.Dot(axisDirection) * axisDirection) + (Math.Sin(angle) * (axisDirection * offset));
                }, ownedCurve, curveParameter: IwSrfParamType.VDirection);
            }

            if (basisSurface is BSplineSurface || basisSurface is ComplexEntity)
            {
                // The general surface builder handles these types; its result is owned by the
                // wrapper and later serves Project as BackingSurface.
                var surface = Face.CreateIwSurface(basisSurface, bounds, angleUnits);
                if (surface == null)
                {
                    throw new InvalidDataException($"STEP surface #{basisSurface.Id} could not be created for PCURVE lifting.");
                }

                // The wrapper takes the built surface's STEP domain instead of the unbounded
                // default.
                return new PointSurface(basisSurface, uv => { surface.EvaluateSTEPPoint(uv, out var point); return point; }, surface, surface.STEPUVDomain);
            }

            // Also reached by elementary surface kinds not matched above, since the elementary
            // block falls through.
            throw new NotSupportedException($"STEP PCURVE basis surface #{basisSurface.Id} ({basisSurface.EntityType}) is not supported.");
        }

        /// <summary>
        /// Inverse of Create for one point. createdPointSurface must be the surface Create made for
        /// the same basis whenever the basis is not elementary. nearUV, when given, settles the
        /// angle at poles and on axes and selects the period of the result.
        /// </summary>
        internal static IwVector2d Project(StepEntity basisSurface, IwSurface createdPointSurface, IwVector3d point, string angleUnits, IwVector2d? nearUV = null)
        {
            if (basisSurface == null)
            {
                throw new InvalidDataException("A STEP PCURVE has no basis surface to project onto.");
            }

            var radiansPerUnit = string.Equals(angleUnits, "DEGREE", StringComparison.OrdinalIgnoreCase) ? Math.PI / 180.0 : 1.0;
            // One full turn in the file's units: 360 for degrees, 2π otherwise.
            var tau = 2.0 * Math.PI / radiansPerUnit;
            IwVector2d result;
            if (basisSurface is ElementarySurface elementary)
            {
                var placement = GetPlacement(elementary.Position);
                var offset = point - placement.Origin;
                var x = offset.Dot(placement.XAxis);
                var y = offset.Dot(placement.YAxis);
                var z = offset.Dot(placement.ZAxis);
                // Atan2 yields (−half turn, half turn]; negative values are moved into [0, tau),
                // e.g. local point (0, −1) gives −90 and then 270 degrees.
                var angle = Math.Atan2(y, x) / radiansPerUnit;
                if (angle < 0.0)
                {
                    angle += tau;
                }

                if (basisSurface is Plane)
                {
                    // The offset along the normal is dropped, which projects the point onto the
                    // plane orthogonally.
                    result = new IwVector2d(x, y);
                }
                else if (basisSurface is CylindricalSurface)
                {
                    result = new IwVector2d(angle, z);
                }
                else if (basisSurface is ConicalSurface cone)
                {
                    // A negative radius means the point lies on the far nappe past the apex, where
                    // the evaluator's direction is reversed. Example: radius 1, semi-angle 45
                    // degrees, z = −3 gives radius −2, so a point at local angle 0 gets u = 180
                    // degrees.
                    if (cone.Radius + (z * Math.Tan(cone.SemiAngle * radiansPerUnit)) < 0.0)
                    {
                        angle = (angle + (tau / 2.0)) % tau;
                    }

                    result = new IwVector2d(angle, z);
                }
                else if (basisSurface is SphericalSurface)
                {
                    var cylindrical = Math.Sqrt((x * x) + (y * y));
                    // On the axis Atan2(0, 0) gives 0 and longitude is undefined, so the caller's
                    // nearby u is reused to keep the curve continuous.
                    if (cylindrical == 0.0 && nearUV.HasValue)
                    {
                        angle = nearUV.Value.x;
                    }

                    // Latitude stays within ±90 degrees because the radial distance is never
                    // negative.
                    result = new IwVector2d(angle, Math.Atan2(z, cylindrical) / radiansPerUnit);
                }
                else if (basisSurface is ToroidalSurface torus)
                {
                    var cylindrical = Math.Sqrt((x * x) + (y * y));
                    var outer = cylindrical - torus.MajorRadius;
                    // Also tries the tube section on the opposite side of the axis, with the
                    // radial coordinate negated, and keeps whichever fits MinorRadius better.
                    // Example: MajorRadius 1, MinorRadius 3, point at radial 2, z 0: outer error
                    // |1 − 3| = 2, inner error |3 − 3| = 0, so the inner side wins and longitude
                    // turns half a turn.
                    var inner = -cylindrical - torus.MajorRadius;
                    var outerError = Math.Abs(Math.Sqrt((outer * outer) + (z * z)) - torus.MinorRadius);
                    if (Math.Abs(Math.Sqrt((inner * inner) + (z * z)) - torus.MinorRadius) < outerError)
                    {
                        outer = inner;
                        angle = (angle + (tau / 2.0)) % tau;
                    }

                    if (cylindrical == 0.0 && nearUV.HasValue)
                    {
                        angle = nearUV.Value.x;
                    }

                    // Tube latitude is measured from the outward radial direction and moved into
                    // [0, tau), unlike the sphere's signed latitude.
                    var lat = Math.Atan2(z, outer) / radiansPerUnit;
                    if (lat < 0.0)
                    {
                        lat += tau;
                    }

                    result = new IwVector2d(angle, lat);
                }
                else
                {
                    throw new NotSupportedException($"STEP surface #{basisSurface.Id} cannot project PCURVE endpoints.");
                }
            }
            else if (basisSurface is SurfaceOfLinearExtrusion extrusion)
            {
                result = ProjectExtrusion(extrusion, createdPointSurface, point, radiansPerUnit, nearUV);
            }
            else if (createdPointSurface is PointSurface { BackingSurface: { } surface })
            {
                // ClosestPoint gives NURBS parameters, which are converted to the STEP
                // parameterisation the PCURVE uses.
                surface.ClosestPoint(point, out var found, out _, out var uv);
                if (!found)
                {
                    throw new InvalidDataException($"STEP surface #{basisSurface.Id} could not project a PCURVE endpoint.");
                }
                surface.ConvertUVFromNURBSToSTEP(uv, out result);
            }
            else
            {
                throw new NotSupportedException($"STEP surface #{basisSurface.Id} ({basisSurface.EntityType}) cannot project an unbounded PCURVE endpoint.");
            }

            // Adds whole periods to bring the result nearest nearUV, e.g. u = 10, nearUV.x = 355,
            // period 360: Round(345 / 360) = 1, so u becomes 370.
            if (nearUV.HasValue)
            {
                GetParameterPeriods(basisSurface, angleUnits, out var uPeriod, out var vPeriod);
                if (uPeriod > 0.0)
                {
                    result.x += Math.Round((nearUV.Value.x - result.x) / uPeriod) * uPeriod;
                }
                if (vPeriod > 0.0)
                {
                    result.y += Math.Round((nearUV.Value.y - result.y) / vPeriod) * vPeriod;
                }
            }

            // Checked after the shift so a non-finite nearUV is also caught.
            if (!double.IsFinite(result.x) || !double.IsFinite(result.y))
            {
                throw new InvalidDataException($"STEP surface #{basisSurface.Id} produced a non-finite PCURVE projection.");
            }

            return result;
        }

        /// <summary>
        /// Gives each parameter's period in the file's angle units, or 0 where it is not periodic.
        /// </summary>
        internal static void GetParameterPeriods(StepEntity basisSurface, string angleUnits, out double uPeriod, out double vPeriod)
        {
            var conventional = string.Equals(angleUnits, "DEGREE", StringComparison.OrdinalIgnoreCase) ? 360.0 : 2.0 * Math.PI;
            // Every rotational surface here has an angular u; only the torus also has an angular
            // v.
            uPeriod = basisSurface is CylindricalSurface || basisSurface is ConicalSurface || basisSurface is SphericalSurface || basisSurface is ToroidalSurface || basisSurface is SurfaceOfRevolution ? conventional : 0.0;
            vPeriod = basisSurface is ToroidalSurface ? conventional : 0.0;
            // A closed circle or ellipse generator makes the extrusion's u periodic too.
            if (basisSurface is SurfaceOfLinearExtrusion extrusion && extrusion.SweptCurve is Circle or Ellipse)
            {
                uPeriod = conventional;
            }
            // For revolutions v is the generator parameter, so a circle or ellipse generator makes
            // v periodic.
            if (basisSurface is SurfaceOfRevolution revolution && revolution.SweptCurve is Circle or Ellipse)
            {
                vPeriod = conventional;
            }
        }

        /// <summary>
        /// Finds (u, v) on a linear extrusion: analytic inversion for conic and line generators,
        /// otherwise a sampled search along the generating curve followed by golden-section
        /// refinement.
        /// </summary>
        private static IwVector2d ProjectExtrusion(SurfaceOfLinearExtrusion extrusion, IwSurface surface, IwVector3d point, double radiansPerUnit, IwVector2d? nearUV)
        {
            var direction = GetVector(extrusion.ExtrudedDirection);
            var directionSquared = direction.LengthSquared();
            // Written as !(… > 0) so a NaN length is rejected too.
            if (!(directionSquared > 0.0))
            {
                throw new InvalidDataException($"STEP extrusion #{extrusion.Id} has a zero extrusion vector.");
            }

            if (extrusion.SweptCurve is Conic conic)
            {
                var placement = GetPlacement(conic.Position);
                var offset = point - placement.Origin;
                var normalComponent = direction.Dot(placement.ZAxis);
                // The point can be slid along the extrusion back into the conic's plane only when
                // the extrusion has a real component along that plane's normal; otherwise this
                // block is skipped and the search below runs.
                if (Math.Abs(normalComponent) > 1e-14 * Math.Sqrt(directionSquared))
                {
                    // v in units of the full extrusion vector: with direction (0, 0, 2) and a
                    // point 6 above the plane, v = 3.
                    var newParam = offset.Dot(placement.ZAxis) / normalComponent;
                    var planar = offset - (newParam * direction);
                    var x = planar.Dot(placement.XAxis);
                    var y = planar.Dot(placement.YAxis);
                    double angle;
                    if (conic is Circle)
                    {
                        angle = Math.Atan2(y, x) / radiansPerUnit;
                    }
                    else if (conic is Ellipse ellipse)
                    {
                        // Scaling by the semi-axes first yields the ellipse's parametric angle,
                        // not the polar angle of the point.
                        angle = Math.Atan2(y / ellipse.SemiAxis2, x / ellipse.SemiAxis1) / radiansPerUnit;
                    }
                    else if (conic is Parabola parabola)
                    {
                        // Inverts y = 2·f·t from the parabola evaluator; the parameter is not an
                        // angle, so no wrap follows.
                        return new IwVector2d(y / (2.0 * parabola.FocalDistance), newParam);
                    }
                    else if (conic is Hyperbola hyperbola)
                    {
                        // Inverts y = b·sinh(t) from the hyperbola evaluator.
                        return new IwVector2d(Math.Asinh(y / hyperbola.SemiImagAxis), newParam);
                    }
                    else
                    {
                        throw new NotSupportedException($"STEP extrusion #{extrusion.Id} has an unsupported conic generator.");
                    }

                    if (angle < 0.0)
                    {
                        // Moves circle and ellipse angles into [0, full turn).
                        angle += 2.0 * Math.PI / radiansPerUnit;
                    }
                    return new IwVector2d(angle, newParam);
                }
            }

            if (extrusion.SweptCurve is Line line)
            {
                if (line.Point == null)
                {
                    throw new InvalidDataException($"STEP swept line #{line.Id} has no location.");
                }

                var curveDirection = GetVector(line.Direction);
                // A line extruded along another direction is planar: offset = s·c + t·d. Crossing
                // with d or c removes one term, giving s = (offset × d)·n / |n|² and t = (c ×
                // offset)·n / |n|² with n = c × d; any offset along n drops out.
                var normal = curveDirection * direction;
                var denominator = normal.LengthSquared();
                // The tolerance compares squared lengths, so it rejects directions whose angle has
                // a sine of about 1e-14 or less.
                if (!(denominator > 1e-28 * curveDirection.LengthSquared() * directionSquared))
                {
                    throw new InvalidDataException($"STEP extrusion #{extrusion.Id} has parallel curve and extrusion directions.");
                }

                var offset = point - line.Point.ToIwVector3d();
                return new IwVector2d((offset * direction).Dot(normal) / denominator, (curveDirection * offset).Dot(normal) / denominator);
            }

            // Generators reaching here have no closed-form inverse, or are conics whose extrusion
            // lies nearly in their plane.
            var backingCurve = (surface as PointSurface)?.BackingCurve;
            IwExtent1d interval;
            // Circles and ellipses sweep one full turn. Parabolas and hyperbolas have no backing
            // curve, so they reach the exception.
            if (extrusion.SweptCurve is Circle or Ellipse)
            {
                interval = new IwExtent1d(0.0, 2.0 * Math.PI / radiansPerUnit);
            }
            else if (backingCurve?.IsBounded == true)
            {
                interval = backingCurve.STEPInterval;
            }
            else
            {
                throw new NotSupportedException($"STEP extrusion #{extrusion.Id} requires a bounded generating curve for endpoint projection.");
            }

            if (!double.IsFinite(interval.Min) || !double.IsFinite(interval.Max) || !(interval.Length > 0.0))
            {
                throw new InvalidDataException($"STEP extrusion #{extrusion.Id} has an invalid generating-curve interval.");
            }

            // Interior knots split the interval where the curve may lose smoothness, so each piece
            // is searched on its own.
            var candidates = new List<double> { interval.Min, interval.Max };
            if (backingCurve != null)
            {
                var knots = new IwTArray<double>();
                backingCurve.GetKnots(knots);
                foreach (var value in knots)
                {
                    if (value > interval.Min && value < interval.Max)
                    {
                        candidates.Add(value);
                    }
                }
            }

            candidates = candidates.Distinct().OrderBy(value => value).ToList();
            var bestError = double.PositiveInfinity;
            var bestUV = new IwVector2d(interval.Min, 0.0);
            // Squared distance from the point to the extrusion line through the generator point at
            // param; axialParameter is the matching v. Every call updates the best pair, and ties
            // go to the u closest to nearUV.
            double EvaluateError(double param)
            {
                surface.EvaluatePoint(new IwVector2d(param, 0.0), out var extruded);
                var offset = point - extruded;
                var axialParameter = offset.Dot(direction) / directionSquared;
                var error = (offset - (axialParameter * direction)).LengthSquared();
                if (error < bestError || (error == bestError && nearUV.HasValue && Math.Abs(param - nearUV.Value.x) < Math.Abs(bestUV.x - nearUV.Value.x)))
                {
                    bestError = error;
                    bestUV = new IwVector2d(param, axialParameter);
                }
                return error;
            }

            // Samples per piece: at least 32, or 8 per degree, e.g. degree 5 gives 40. Without a
            // backing curve (circle or ellipse) degree 3 is assumed.
            var localSteps = Math.Max(32, 8 * (backingCurve != null ? backingCurve.Degree : 3));
            for (var intervalIndex = 0; intervalIndex < candidates.Count - 1; intervalIndex++)
            {
                var start = candidates[intervalIndex];
                var length = candidates[intervalIndex + 1] - start;
                var errors = new double[localSteps + 1];
                for (var i = 0; i <= localSteps; i++)
                {
                    errors[i] = EvaluateError(start + (length * i / localSteps));
                }
                for (var i = 0; i <= localSteps; i++)
                {
                    // Only sampled local minima, no larger than their neighbours, are refined; the
                    // others are skipped.
                    if ((i > 0 && errors[i] > errors[i - 1]) || (i < localSteps && errors[i] > errors[i + 1]))
                    {
                        continue;
                    }
                    // The bracket spans the neighbouring samples, clamped to the piece's ends.
                    var low = start + (length * Math.Max(0, i - 1) / localSteps);
                    var high = start + (length * Math.Min(localSteps, i + 1) / localSteps);
                    // Golden-section narrowing: c and d sit inside [low, high], and each step
                    // keeps the side of the lower error and reuses one previous evaluation.
                    var c = high - (0.6180339887498949 * (high - low));
                    var d = low + (0.6180339887498949 * (high - low));
                    var fc = EvaluateError(c);
                    var fd = EvaluateError(d);
                    for (var iteration = 0; iteration < 96; iteration++)
                    {
                        // Stops when the bracket is below a relative 1e-14, or after 96 steps.
                        if (high - low <= 1e-14 * Math.Max(1.0, Math.Max(Math.Abs(low), Math.Abs(high))))
                        {
                            break;
                        }
                        if (fc <= fd)
                        {
                            high = d;
                            d = c;
                            fd = fc;
                            c = high - (0.6180339887498949 * (high - low));
                            fc = EvaluateError(c);
                        }
                        else
                        {
                            low = c;
                            c = d;
                            fc = fd;
                            d = low + (0.6180339887498949 * (high - low));
                            fd = EvaluateError(d);
                        }
                    }
                }
            }

            // Stays infinite only when no evaluated error was both finite and lower than infinity.
            if (!double.IsFinite(bestError))
            {
                throw new InvalidDataException($"STEP extrusion #{extrusion.Id} could not project a PCURVE endpoint.");
            }

            return bestUV;
        }

        /// <summary>
        /// Builds an orthonormal frame from a STEP placement: z from Axis or +Z, x and y from
        /// MakeUnitOrthoVectors with RefDirection when present.
        /// </summary>
        private static IwAxis2Placement GetPlacement(Axis2Placement3D placement)
        {
            if (placement?.Location == null)
            {
                throw new InvalidDataException("A STEP analytic geometry placement has no location.");
            }

            var z = Normalize(placement.Axis?.ToIwVector3d() ?? new IwVector3d(0.0, 0.0, 1.0));
            var xIn = placement.RefDirection?.ToIwVector3d();
            z.MakeUnitOrthoVectors(xIn, out _, out var x, out var y);
            return new IwAxis2Placement(placement.Location.ToIwVector3d(), x, y);
        }

        /// <summary>
        /// Rejects zero, NaN and infinite lengths before dividing.
        /// </summary>
        private static IwVector3d Normalize(IwVector3d direction)
        {
            var length = direction.Length();
            if (!(length > 0.0) || !double.IsFinite(length))
            {
                throw new InvalidDataException("A STEP geometry direction is zero or non-finite.");
            }
            return direction / length;
        }

        /// <summary>
        /// Unit orientation times Magnitude, so a magnitude of 2 doubles the parameter scale. A
        /// zero magnitude passes here; ProjectExtrusion rejects it.
        /// </summary>
        private static IwVector3d GetVector(Vector vector)
        {
            if (vector?.Orientation == null || !double.IsFinite(vector.Magnitude))
            {
                throw new InvalidDataException("A STEP geometry vector has no valid direction or magnitude.");
            }
            return Normalize(vector.Orientation.ToIwVector3d()) * vector.Magnitude;
        }

        /// <summary>
        /// Returns a curve evaluator in STEP parameters; ownedCurve is set only when a curve object
        /// had to be created, and the caller must dispose it.
        /// </summary>
        private static Func<double, IwVector3d> CreateCurveEvaluator(StepEntity source, double radiansPerUnit, out IwCurve ownedCurve)
        {
            ownedCurve = null;
            if (source == null)
            {
                throw new InvalidDataException("A STEP swept surface has no generating curve.");
            }

            if (source is Line line)
            {
                if (line.Point == null)
                {
                    throw new InvalidDataException($"STEP line #{source.Id} has no location.");
                }
                var origin = line.Point.ToIwVector3d();
                var direction = GetVector(line.Direction);
                // The parameter scales the full vector including its magnitude.
                return parameter => origin + (parameter * direction);
            }

            if (source is Conic conic)
            {
                var placement = GetPlacement(conic.Position);
                var origin = placement.Origin;
                var xAxis = placement.XAxis;
                var yAxis = placement.YAxis;
                if (conic is Circle circle)
                {
                    // The circle's parameter is an angle in file units; the parabola and hyperbola
                    // parameters below are not scaled.
                    return parameter => origin + (circle.Radius * ((Math.Cos(parameter * radiansPerUnit) * xAxis) + (Math.Sin(parameter * radiansPerUnit) * yAxis)));
                }
                if (conic is Ellipse ellipse)
                {
                    return parameter => origin + (ellipse.SemiAxis1 * Math.Cos(parameter * radiansPerUnit) * xAxis) + (ellipse.SemiAxis2 * Math.Sin(parameter * radiansPerUnit) * yAxis);
                }
                if (conic is Parabola parabola)
                {
                    // x = f·t², y = 2·f·t, so t = 1 gives origin + f·x + 2f·y.
                    return parameter => origin + (parabola.FocalDistance * ((parameter * parameter * xAxis) + (2.0 * parameter * yAxis)));
                }
                if (conic is Hyperbola hyperbola)
                {
                    return parameter => origin + (hyperbola.SemiAxis * Math.Cosh(parameter) * xAxis) + (hyperbola.SemiImagAxis * Math.Sinh(parameter) * yAxis);
                }
            }

            // Other curve types go through the general converter, which may return null for
            // unsupported entities.
            var curve = source.CreateIwCurve();
            if (curve == null)
            {
                throw new NotSupportedException($"STEP swept curve #{source.Id} ({source.EntityType}) is not supported.");
            }
            ownedCurve = curve;
            return parameter =>
            {
                var point = default(IwVector3d);
                curve.EvaluateSTEP(parameter, 0, true, ref point);
                return point;
            };
        }

        #endregion

        #region Nested type: PointSurface

        /// <summary>
        /// Point-only IwSurface backed by a delegate; it can own one curve or surface, exposed for
        /// knot queries and projection and disposed with it.
        /// </summary>
        private sealed class PointSurface : IwSurface
        {

            #region Constructors/Destructors

            /// <summary>
            /// Only the source id is kept, for error messages. Without a domain the surface reports
            /// the unbounded domain.
            /// </summary>
            internal PointSurface(StepEntity source, Func<IwVector2d, IwVector3d> evaluate, IDisposable ownedGeometry = null, IwExtent2d? domain = null, IwSrfParamType? curveParameter = null)
            {
                _sourceId = source.Id;
                _evaluate = evaluate;
                _ownedGeometry = ownedGeometry;
                _domain = domain ?? UnboundedDomain;
                _curveParameter = curveParameter;
            }

            #endregion

            #region Internal properties

            internal IwSurface BackingSurface => _ownedGeometry as IwSurface;
            internal IwCurve BackingCurve => _ownedGeometry as IwCurve;

            #endregion

            #region Public methods

            public override IwExtent2d NaturalUVDomain => _domain;
            public override IwExtent2d PeriodicUVDomainUnbounded => UnboundedDomain;

            /// <summary>
            /// Lists knots from the owned surface if any, else from the owned curve for the one
            /// parameter direction it drives; any other direction is left empty.
            /// </summary>
            public override void GetKnots(IwSrfParamType surfaceParameter, IwTArray<double> knots, IwTArray<int> multiplicities)
            {
                // Reset first so callers never see stale values when nothing is added.
                knots.ReSet();
                multiplicities?.ReSet();
                if (BackingSurface != null)
                {
                    BackingSurface.GetKnots(surfaceParameter, knots, multiplicities);
                    return;
                }
                if (_curveParameter == surfaceParameter && _ownedGeometry is IwCurve curve)
                {
                    curve.GetKnots(knots, multiplicities);
                }
            }

            public override void EvaluatePoint(IwVector2d uv, out IwVector3d point)
            {
                // Non-finite input and output are both turned into InvalidDataException, which
                // names the STEP surface.
                if (!double.IsFinite(uv.x) || !double.IsFinite(uv.y))
                {
                    throw new InvalidDataException($"STEP PCURVE on surface #{_sourceId} has a non-finite UV point.");
                }
                point = _evaluate(uv);
                if (!double.IsFinite(point.x) || !double.IsFinite(point.y) || !double.IsFinite(point.z))
                {
                    throw new InvalidDataException($"STEP PCURVE on surface #{_sourceId} evaluates to a non-finite point.");
                }
            }

            public override void Evaluate(IwVector2d uv, int highestUDeriv, int highestVDeriv, bool uFromLeft, bool vFromLeft, bool onlyUpperHalf, IwVector3d[,] derivatives)
            {
                // Only position is supported; derivatives[0, 0] receives it.
                if (highestUDeriv != 0 || highestVDeriv != 0)
                {
                    throw new NotSupportedException("The temporary STEP PCURVE surface supports point sampling only.");
                }
                EvaluatePoint(uv, out derivatives[0, 0]);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _ownedGeometry?.Dispose();
                    // Cleared so a second Dispose does not dispose the geometry again.
                    _ownedGeometry = null;
                }
                base.Dispose(disposing);
            }

            #endregion

            #region Private fields

            /// <summary>
            /// Spans the full double range in both directions, used as the default natural domain
            /// and as the periodic domain.
            /// </summary>
            private static readonly IwExtent2d UnboundedDomain = new IwExtent2d(
                new IwVector2d(-double.MaxValue, -double.MaxValue),
                new IwVector2d(double.MaxValue, double.MaxValue));

            private readonly long _sourceId;
            private readonly Func<IwVector2d, IwVector3d> _evaluate;
            private readonly IwExtent2d _domain;
            private readonly IwSrfParamType? _curveParameter;
            /// <summary>
            /// Not readonly because Dispose clears it.
            /// </summary>
            private IDisposable _ownedGeometry;

            #endregion
        }

        #endregion
    }
}
