/*
 * Converts DWG and DXF drawings (read with ACadSharp) and SVG files (read as XML) into one sketch
 * per layer. Both readers send their geometry into a LayerAccumulator, looked up by layer name
 * ignoring case. Converters add points, straight segments, closed faces and exact curves to it.
 * After the traversal, each accumulator that holds anything builds an IwSketch, and the results
 * are ordered by layer name. CAD entities are walked recursively through block inserts, with
 * object-coordinate points mapped to world space. SVG elements are walked with an accumulated
 * affine matrix that also flips the y axis. Elements that cannot be converted are counted and
 * their type names collected, so they do not abort the import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Reads DWG, DXF, and SVG drawing entities into reusable sketch geometry grouped by layer.</summary>
public static class CadDrawingImporter
{
    /// <summary>
    /// Segments per full revolution when the caller gives none. Both readers raise any smaller
    /// request to at least 8 before tessellating.
    /// </summary>
    public const int DefaultCurveSegments = 64;
    /// <summary>
    /// Bounds the recursion through nested block inserts. An Insert reached at this depth is
    /// counted as unsupported instead of being exploded, so blocks that contain themselves cannot
    /// recurse without end.
    /// </summary>
    private const int MaximumInsertDepth = 32;
    /// <summary>
    /// Serves as a general small tolerance. Bulges below it are treated as straight, SamePoint
    /// scales it by coordinate size, and the SVG circle test uses it for perpendicular and
    /// equal-length checks.
    /// </summary>
    private const double MinimumBulge = 1e-10;
    /// <summary>
    /// Reference pixel density for SVG lengths. One px or unitless user unit becomes 0.0254 / 96 m,
    /// about 0.000265 m.
    /// </summary>
    private const double SvgPixelsPerInch = 96d;
    /// <summary>
    /// Bounds how deeply use elements may expand other use elements before the innermost one is
    /// counted as unsupported.
    /// </summary>
    private const int MaximumSvgUseDepth = 32;

    /// <summary>
    /// Matches one number with optional sign, leading-dot decimals and an exponent, such as "-.5e3"
    /// or "12.". Only matches are kept, so commas and spaces act as separators. "1-2" yields 1 and
    /// -2, and "1.5.5" yields 1.5 and .5.
    /// </summary>
    private static readonly Regex SvgNumberRegex = new(
        @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Same number pattern, plus single path command letters. "M10,20l5-5z" splits into M, 10, 20,
    /// l, 5, -5, z, which is the token list SvgPathParser walks.
    /// </summary>
    private static readonly Regex SvgPathTokenRegex = new(
        @"[AaCcHhLlMmQqSsTtVvZz]|[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Imports a DWG, DXF, or SVG drawing and converts important 2D and 3D entities to sketch geometry.
    /// </summary>
    /// <param name="fileName">The source drawing file.</param>
    /// <param name="curveSegments">Curve tessellation density per full revolution.</param>
    /// <returns>Imported layer geometry and metadata.</returns>
    public static CadDrawingImportResult Read(string fileName, int curveSegments = DefaultCurveSegments)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("A DWG, DXF, or SVG file name is required.", nameof(fileName));
        }

        if (!File.Exists(fileName))
        {
            throw new FileNotFoundException("The drawing file was not found.", fileName);
        }

        // SVG is recognized before the DWG/DXF check and goes to its own reader, which applies its
        // own minimum segment count.
        string extension = Path.GetExtension(fileName);
        if (extension.Equals(".svg", StringComparison.OrdinalIgnoreCase))
        {
            return ReadSvg(fileName, curveSegments);
        }

        if (!extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("Only DWG, DXF, and SVG drawing files are supported.");
        }

        // At least 8 segments per revolution, so partial arcs scaled from this still get several
        // points.
        curveSegments = Math.Max(8, curveSegments);
        CadDocument document;
        // Any reader failure is rewrapped as InvalidDataException naming the upper-case extension,
        // for example "Unable to read the DXF drawing.". The library exception is kept as the
        // inner exception.
        try
        {
            using ICadReader reader = CadReaderFactory.CreateReader(fileName);
            document = reader.Read();
        }
        catch (Exception exception)
        {
            throw new InvalidDataException($"Unable to read the {extension.TrimStart('.').ToUpperInvariant()} drawing.", exception);
        }

        // Case-insensitive keys merge "Walls" and "WALLS" into one accumulator, named after the
        // first spelling seen.
        Dictionary<string, LayerAccumulator> layers = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> unsupportedTypes = new(StringComparer.OrdinalIgnoreCase);
        int unsupportedCount = 0;

        // Model space entities are used when the document has a model space; otherwise the
        // document's whole entity collection is used.
        IEnumerable<Entity> rootEntities = document.ModelSpace?.Entities ?? document.Entities;
        foreach (Entity entity in rootEntities)
        {
            // Top-level entities have no inherited layer and start at insert depth zero. The
            // counter is passed by reference so entities found inside nested inserts add to the
            // same total.
            ConvertEntity(
                entity,
                inheritedLayer: null,
                insertDepth: 0,
                curveSegments,
                layers,
                unsupportedTypes,
                ref unsupportedCount);
        }

        List<CadDrawingLayerGeometry> geometries = new();
        // An accumulator can exist without geometry, because layers are created before knowing
        // whether an entity converts. Build returns null for such a layer and it is left out of
        // the result.
        foreach (LayerAccumulator layer in layers.Values.OrderBy(layer => layer.Name, StringComparer.OrdinalIgnoreCase))
        {
            IwSketch? sketch = layer.Build();
            if (sketch != null)
            {
                geometries.Add(new CadDrawingLayerGeometry(layer.Name, sketch, layer.SourceEntityCount));
            }
        }

        // A unitless header gives a null unit name. GetMetersPerDrawingUnit also returns null for
        // it, because Unitless has no case in its switch.
        UnitsType units = document.Header.InsUnits;
        return new CadDrawingImportResult(
            geometries,
            unsupportedCount,
            unsupportedTypes.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray(),
            units == UnitsType.Unitless ? null : units.ToString(),
            GetMetersPerDrawingUnit(units));
    }

    /// <summary>
    /// Collects one layer's geometry in four lists until Build turns them into sketch curves.
    /// Degenerate segments are dropped on entry, and faces are kept as vertex loops until Build
    /// expands them into edges.
    /// </summary>
    private sealed class LayerAccumulator
    {
        private readonly List<(XYZ Start, XYZ End)> segments = new();
        private readonly List<IReadOnlyList<XYZ>> faces = new();
        private readonly List<XYZ> points = new();
        private readonly List<IwCurve> curves = new();

        public LayerAccumulator(string name)
        {
            Name = name;
        }

        public string Name { get; }
        /// <summary>
        /// Counts entities that converted into this layer. It is incremented by the callers, not by
        /// the Add methods.
        /// </summary>
        public int SourceEntityCount { get; set; }

        public void AddPoint(XYZ point)
        {
            points.Add(point);
        }

        /// <summary>
        /// Zero-length segments are discarded using the relative tolerance of SamePoint, so
        /// near-duplicate endpoints at large coordinates are also dropped.
        /// </summary>
        public void AddSegment(XYZ start, XYZ end)
        {
            if (!SamePoint(start, end))
            {
                segments.Add((start, end));
            }
        }

        public void AddCurve(IwCurve? curve)
        {
            if (curve != null)
            {
                curves.Add(curve);
            }
        }

        /// <summary>
        /// Joins consecutive points with segments. A null path adds nothing. The closing segment is
        /// added only for more than two points: [A, B, C] closed gives AB, BC and CA, while a
        /// closed [A, B] gives only AB instead of a second, reversed copy.
        /// </summary>
        public void AddPath(IEnumerable<XYZ>? path, bool closed)
        {
            List<XYZ> points = path?.ToList() ?? new List<XYZ>();
            for (int index = 1; index < points.Count; index++)
            {
                AddSegment(points[index - 1], points[index]);
            }

            if (closed && points.Count > 2)
            {
                AddSegment(points[points.Count - 1], points[0]);
            }
        }

        /// <summary>
        /// Builds an exact circular arc instead of a polyline. The arc is sampled only to learn its
        /// real first and last points. The center is whichever of the OCS-to-world center and the
        /// raw stored center lies nearer the radius from both endpoints. Returns false when no
        /// valid frame or sweep exists, which makes ConvertEntity count the arc as unsupported.
        /// </summary>
        public bool AddArc(Arc arc)
        {
            // Only the first and last vertices are used, so the sampling density of 8 does not
            // affect the resulting curve.
            List<XYZ> points = arc.PolygonalVertexes(8).ToList();
            if (points.Count < 2)
            {
                return false;
            }

            XYZ start = points[0];
            XYZ end = points[points.Count - 1];
            XYZ naturalCenter = ObjectToWorld(arc.Center.X, arc.Center.Y, arc.Center.Z, arc.Normal);
            XYZ center = BestCircleCenter(start, end, arc.Radius, naturalCenter, arc.Center);
            // The x axis points from the center to the arc's first vertex, so parameter zero of
            // the curve lands on the arc start.
            IwVector3d xAxis = ToIwVector(start - center);
            if (xAxis.Length() < 1e-12)
            {
                return false;
            }

            xAxis.Unitize();
            IwVector3d normal = ToIwVector(arc.Normal);
            if (normal.Length() < 1e-12)
            {
                normal = IwVector3d.UnitZ;
            }
            else
            {
                normal.Unitize();
            }

            IwVector3d yAxis = default;
            // Crossing the normal with the x axis completes a right-handed frame, so increasing
            // parameter runs counterclockwise about the normal, from the start point.
            normal.CrossProduct(xAxis, out yAxis);
            if (yAxis.Length() < 1e-12)
            {
                return false;
            }

            yAxis.Unitize();
            // The extent uses the absolute sweep in degrees: a sweep of π/2 radians gives an
            // extent of 0 to 90.
            double sweepDegrees = IwMath.RadiansToDegrees(Math.Abs(arc.Sweep));
            if (sweepDegrees < 1e-12)
            {
                return false;
            }

            curves.Add(new IwBSCircle(ToIwVector(center), xAxis, yAxis, new IwExtent1d(0.0, sweepDegrees), arc.Radius));
            return true;
        }

        /// <summary>
        /// Rebuilds the circle from its sampled world-space polygon, not from its stored fields. A
        /// repeated closing vertex is removed, the center is the average of the remaining vertices,
        /// and the radius is the distance from the center to the first vertex. At least four
        /// distinct vertices are required.
        /// </summary>
        public bool AddCircle(Circle circle)
        {
            List<XYZ> points = circle.PolygonalVertexes(8).ToList();
            if (points.Count > 1 && SamePoint(points[0], points[points.Count - 1]))
            {
                points.RemoveAt(points.Count - 1);
            }

            if (points.Count < 4)
            {
                return false;
            }

            XYZ center = new(
                points.Average(point => point.X),
                points.Average(point => point.Y),
                points.Average(point => point.Z));
            IwVector3d xAxis = ToIwVector(points[0] - center);
            // The y axis comes from the vertex a quarter of the way around: with 8 distinct
            // vertices, index 2 lies 90° from index 0. It is only normalized here, not made
            // exactly perpendicular.
            IwVector3d yAxis = ToIwVector(points[points.Count / 4] - center);
            double radius = xAxis.Length();
            if (radius < 1e-12 || yAxis.Length() < 1e-12)
            {
                return false;
            }

            xAxis.Unitize();
            yAxis.Unitize();
            curves.Add(new IwBSCircle(ToIwVector(center), xAxis, yAxis, new IwExtent1d(0.0, 360.0), radius));
            return true;
        }

        /// <summary>
        /// A null result means the spline had neither usable control points nor at least two fit
        /// points.
        /// </summary>
        public bool AddSpline(Spline spline)
        {
            IwBSplineCurve? curve = CreateSplineCurve(spline);
            if (curve == null)
            {
                return false;
            }

            curves.Add(curve);
            return true;
        }

        public void AddFace(params XYZ[] corners)
        {
            AddFace((IEnumerable<XYZ>)corners);
        }

        /// <summary>
        /// Cleans a corner loop before storing it. Consecutive repeats are collapsed and a last
        /// corner equal to the first is dropped. Only loops with three or more corners are kept. A
        /// Face3D triangle whose fourth corner repeats the third, A B C C, is stored as A B C.
        /// </summary>
        public void AddFace(IEnumerable<XYZ> corners)
        {
            List<XYZ> normalized = new();
            foreach (XYZ corner in corners)
            {
                if (normalized.Count == 0 || !SamePoint(normalized[normalized.Count - 1], corner))
                {
                    normalized.Add(corner);
                }
            }

            if (normalized.Count > 1 && SamePoint(normalized[0], normalized[normalized.Count - 1]))
            {
                normalized.RemoveAt(normalized.Count - 1);
            }

            if (normalized.Count >= 3)
            {
                faces.Add(normalized);
            }
        }

        /// <summary>
        /// Returns null for an empty layer. Otherwise it hands every curve, segment and face edge
        /// to the sketch as dependent geometry. It then removes the dimensions created during that
        /// step, refreshes the curves, registers vertices and edges with the sketch's GUID mappers,
        /// and adds global mirror curves when any edge is a global mirror.
        /// </summary>
        public IwSketch? Build()
        {
            if (segments.Count == 0 && faces.Count == 0 && points.Count == 0 && curves.Count == 0)
            {
                return null;
            }

            IwSketch sketch = new();
            // The importing flag stays set for the whole build and is cleared in the finally block
            // even when creation throws.
            sketch.ImportingGeometry = true;
            try
            {
                // Curves go in first, then segments, then face edges. Each carries no selection
                // data and a fresh Guid.
                IwTArray<Tuple<IwCurve, IwSelectionAuxData, Guid>> drawingCurves = new();
                foreach (IwCurve curve in curves)
                {
                    drawingCurves.Add(new Tuple<IwCurve, IwSelectionAuxData, Guid>(
                        curve,
                        null,
                        Guid.NewGuid()));
                }

                foreach ((XYZ start, XYZ end) in segments)
                {
                    drawingCurves.Add(new Tuple<IwCurve, IwSelectionAuxData, Guid>(
                        new IwLine(3, ToIwVector(start), ToIwVector(end)),
                        null,
                        Guid.NewGuid()));
                }

                foreach (IReadOnlyList<XYZ> face in faces)
                {
                    // Face edges wrap around, so quad ABCD gives AB, BC, CD and DA. An edge shared
                    // by two faces is emitted once for each face.
                    for (int index = 0; index < face.Count; index++)
                    {
                        XYZ start = face[index];
                        XYZ end = face[(index + 1) % face.Count];
                        drawingCurves.Add(new Tuple<IwCurve, IwSelectionAuxData, Guid>(
                            new IwLine(3, ToIwVector(start), ToIwVector(end)),
                            null,
                            Guid.NewGuid()));
                    }
                }

                IwTArray<Tuple<IwVector3d, IwSelectionAuxData, Guid>> drawingPoints = new();
                foreach (XYZ point in points)
                {
                    drawingPoints.Add(new Tuple<IwVector3d, IwSelectionAuxData, Guid>(
                        ToIwVector(point),
                        null,
                        Guid.NewGuid()));
                }

                try
                {
                    sketch.CreateDependentGeometryFromCurvesAndPoints(
                        drawingCurves,
                        drawingPoints,
                        out _,
                        out _,
                        out _);
                }
                finally
                {
                    // The input curves are disposed once the creation call returns or throws. This
                    // finally block also runs when creation fails partway.
                    foreach (Tuple<IwCurve, IwSelectionAuxData, Guid> curve in drawingCurves)
                    {
                        curve.Item1?.Dispose();
                    }
                }

                // Dimensions produced while creating geometry are disposed; other constraints stay
                // on the sketch.
                foreach (IwConstraintOrDimensionAbstract constraint in sketch.GetConstraintsAndDimensions())
                {
                    if (constraint is IwSketchDimension)
                    {
                        constraint.Dispose();
                    }
                }

                // Curves are refreshed after the dimensions are removed and before the vertices
                // and edges are registered.
                sketch.UpdateCurves();

                // Each vertex is registered with the vertex mapper when it exists, and IDs are
                // made unique after all vertices have been added.
                foreach (IwSketchVertex vertex in sketch.GetVertices())
                {
                    if (sketch.VertexGuidMapper != null)
                    {
                        sketch.VertexGuidMapper.AddObjectFast(vertex);
                    }
                }
                sketch.VertexGuidMapper.GenerateUniqueIDs();

                IwTArray<IwSketchEdge> edges = sketch.GetEdges();
                // A first pass finds whether any edge is a global mirror. The flag must be known
                // before the second pass touches the first edge, because that pass adds mirror
                // curves for every non-mirror edge only when the flag is set.
                bool hasMirroredEdges = false;
                foreach (IwSketchEdge edge in edges)
                {
                    if (edge.Classification == IwSketchEdgeClassification.GlobalMirror)
                    {
                        hasMirroredEdges = true;
                    }
                }

                foreach (IwSketchEdge edge in edges)
                {
                    if (sketch.EdgeGuidMapper != null)
                    {
                        sketch.EdgeGuidMapper.AddObjectFast(edge);
                    }

                    if (hasMirroredEdges && edge.Classification != IwSketchEdgeClassification.GlobalMirror)
                    {
                        sketch.AddGlobalMirrorCurves(edge);
                    }
                }
                sketch.EdgeGuidMapper.GenerateUniqueIDs();
            }
            finally
            {
                sketch.ImportingGeometry = false;
            }

            return sketch;
        }

        /// <summary>
        /// Prefers control points, with knots and weights when valid. It falls back to fit-point
        /// interpolation when there are fewer than two control points. Returns null when neither
        /// source has at least two points.
        /// </summary>
        private static IwBSplineCurve? CreateSplineCurve(Spline spline)
        {
            if (spline.ControlPoints.Count > 1)
            {
                IwTArray<IwVector3d> controlPoints = new();
                foreach (XYZ controlPoint in spline.ControlPoints)
                {
                    controlPoints.Add(ToIwVector(controlPoint));
                }

                // Degree is kept between 1 and both 32 and the control point count minus one.
                // Degree 5 with 4 control points becomes 3, and degree 0 becomes 1.
                int degree = Math.Clamp(spline.Degree, 1, Math.Min(32, controlPoints.Size - 1));
                IwTArray<double>? weights = null;
                // Weights are used only when there is exactly one per control point; otherwise the
                // curve is built without weights.
                if (spline.Weights.Count == controlPoints.Size)
                {
                    weights = new IwTArray<double>();
                    foreach (double weight in spline.Weights)
                    {
                        weights.Add(weight);
                    }
                }

                IwBSplineCurve? curve = null;
                // The knot path compresses the knot vector into distinct values with
                // multiplicities and multiplies each control point by its weight before creating
                // the curve. Any exception on this path leaves the curve null, so the
                // control-point fallback below runs.
                if (spline.HasValidKnotCount && spline.Knots.Count > 1)
                {
                    try
                    {
                        CompressKnots(spline.Knots, spline.KnotTolerance, out IwTArray<double> knots, out IwTArray<int> multiplicities);
                        IwTArray<IwVector3d> homogeneous = new(controlPoints);
                        if (weights != null)
                        {
                            for (int index = 0; index < homogeneous.Size; index++)
                            {
                                homogeneous[index] *= weights[index];
                            }
                        }

                        IwBSplineCurve.CreateCanonical(
                            3,
                            degree,
                            homogeneous,
                            IwBSplineCurveForm.Unspecified,
                            multiplicities,
                            knots,
                            IwKnotType.NurbsKnots,
                            weights,
                            null,
                            out curve);
                    }
                    catch
                    {
                        curve = null;
                    }
                }

                // Fallback when there were no valid knots or the knot path failed. The curve is
                // flagged closed when the spline is closed or periodic.
                if (curve == null)
                {
                    IwBSplineCurve.CreateControlPointCurve(
                        3,
                        degree,
                        controlPoints,
                        weights,
                        spline.IsClosed || spline.IsPeriodic,
                        out curve);
                }

                return curve;
            }

            if (spline.FitPoints.Count < 2)
            {
                return null;
            }

            IwTArray<IwVector3d> fitPoints = new();
            foreach (XYZ fitPoint in spline.FitPoints)
            {
                fitPoints.Add(ToIwVector(fitPoint));
            }

            // For closed or periodic fit data, the first point is appended when the last one is
            // more than 1e-6 away, so the fitted curve returns to its start.
            if ((spline.IsClosed || spline.IsPeriodic) && fitPoints.FirstElement.DistanceBetween(fitPoints.LastElement) > 1e-6)
            {
                fitPoints.Add(fitPoints.FirstElement);
            }

            // Fit degree follows the point count: 2 points give 1, 3 give 2, and 4 or more give 3.
            int fitDegree = Math.Min(3, fitPoints.Size - 1);
            // Closed data with at least four points is fitted by periodic cubic interpolation with
            // uniform parameterization.
            if ((spline.IsClosed || spline.IsPeriodic) && fitPoints.Size >= 4)
            {
                IwBSplineCurve.CreateInterpolatingCurvePeriodic(
                    IwCurveParameterizationType.Uniform,
                    3,
                    3,
                    fitPoints,
                    out IwBSplineCurve periodicCurve);
                return periodicCurve;
            }

            // Open data with four or more points gets a cubic interpolating curve. Fewer points
            // fall through to a control-point curve of degree 1 or 2, where, for three points, the
            // middle one acts as a control point.
            if (fitDegree >= 3)
            {
                IwBSplineCurve.CreateInterpolatingCurve(
                    IwCurveParameterizationType.Uniform,
                    3,
                    fitDegree,
                    fitPoints,
                    null,
                    null,
                    false,
                    out IwBSplineCurve splineCurve);
                return splineCurve;
            }

            IwBSplineCurve.CreateControlPointCurve(3, fitDegree, fitPoints, null, false, out IwBSplineCurve controlCurve);
            return controlCurve;
        }

        /// <summary>
        /// Merges runs of knots into distinct values with multiplicities. Each knot is compared
        /// only with the last value kept, and the tolerance is at least 1e-12. For example,
        /// [0,0,0,0.5,1,1,1] with tolerance 0 gives knots [0,0.5,1] and multiplicities [3,1,3].
        /// </summary>
        private static void CompressKnots(
            IEnumerable<double> sourceKnots,
            double sourceTolerance,
            out IwTArray<double> knots,
            out IwTArray<int> multiplicities)
        {
            knots = new IwTArray<double>();
            multiplicities = new IwTArray<int>();
            double tolerance = Math.Max(Math.Abs(sourceTolerance), 1e-12);
            foreach (double sourceKnot in sourceKnots)
            {
                if (knots.Size == 0 || Math.Abs(sourceKnot - knots.LastElement) > tolerance)
                {
                    knots.Add(sourceKnot);
                    multiplicities.Add(1);
                }
                else
                {
                    multiplicities[multiplicities.Size - 1]++;
                }
            }
        }

        /// <summary>
        /// Scores each candidate center by how far both endpoints are from lying exactly one radius
        /// away. A tie keeps the first candidate, the world-transformed center.
        /// </summary>
        private static XYZ BestCircleCenter(XYZ start, XYZ end, double radius, XYZ first, XYZ second)
        {
            double firstError = Math.Abs(Distance(start, first) - radius) + Math.Abs(Distance(end, first) - radius);
            double secondError = Math.Abs(Distance(start, second) - radius) + Math.Abs(Distance(end, second) - radius);
            return firstError <= secondError ? first : second;
        }

        private static IwVector3d ToIwVector(XYZ point)
        {
            return new IwVector3d(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Tolerance grows with coordinate size. Near (1000,0,0) it is 1e-10 × 1001, about 1e-7,
        /// while near the origin it is 1e-10.
        /// </summary>
        private static bool SamePoint(XYZ first, XYZ second)
        {
            double scale = Math.Max(
                Math.Max(Math.Max(Math.Abs(first.X), Math.Abs(first.Y)), Math.Abs(first.Z)),
                Math.Max(Math.Max(Math.Abs(second.X), Math.Abs(second.Y)), Math.Abs(second.Z)));
            double tolerance = MinimumBulge * (1.0 + scale);
            return Distance(first, second) < tolerance;
        }
    }

    /// <summary>
    /// Skips invisible entities and those on layers switched off; an entity without a layer is not
    /// treated as off. Inserts are exploded and their children converted recursively under the
    /// insert's effective layer. Other entities are sent to the matching converter. A converted
    /// entity adds one to its layer's SourceEntityCount; anything else adds one to the unsupported
    /// count.
    /// </summary>
    private static void ConvertEntity(
        Entity? entity,
        string? inheritedLayer,
        int insertDepth,
        int curveSegments,
        Dictionary<string, LayerAccumulator> accumulators,
        HashSet<string> unsupportedTypes,
        ref int unsupportedCount)
    {
        if (entity == null || entity.IsInvisible || entity.Layer?.IsOn == false)
        {
            return;
        }

        // The name is worked out before handling inserts, so children on layer "0" inherit the
        // insert's layer instead of their own.
        string layerName = GetEffectiveLayerName(entity, inheritedLayer);

        if (entity is Insert insert)
        {
            if (insertDepth >= MaximumInsertDepth)
            {
                AddUnsupported(entity, unsupportedTypes, ref unsupportedCount);
                return;
            }

            try
            {
                // An exception while exploding or converting children counts the insert as one
                // unsupported entity. Children converted before the exception stay in their
                // layers, and the insert itself is never added to SourceEntityCount.
                foreach (Entity child in insert.Explode())
                {
                    ConvertEntity(
                        child,
                        layerName,
                        insertDepth + 1,
                        curveSegments,
                        accumulators,
                        unsupportedTypes,
                        ref unsupportedCount);
                }
            }
            catch
            {
                AddUnsupported(entity, unsupportedTypes, ref unsupportedCount);
            }
            return;
        }

        // The layer is fetched before knowing whether the entity converts, which is why empty
        // accumulators can exist and are later skipped by Build.
        LayerAccumulator layer = GetLayer(accumulators, layerName);
        bool consumed = true;

        switch (entity)
        {
            // Line endpoints are used as stored, with no object-to-world mapping.
            case Line line:
                layer.AddSegment(line.StartPoint, line.EndPoint);
                break;

            case Arc arc:
                consumed = layer.AddArc(arc);
                break;

            case Circle circle:
                consumed = layer.AddCircle(circle);
                break;

            // A full ellipse is split into curveSegments pieces and closed. A partial one gets a
            // count in proportion to its sweep: with 64 segments, a sweep of π gives 32. The path
            // is closed only for a full ellipse.
            case Ellipse ellipse:
            {
                double sweep = Math.Abs(ellipse.EndParameter - ellipse.StartParameter);
                int segments = ellipse.IsFullEllipse ? curveSegments : ArcSegmentCount(sweep, curveSegments);
                layer.AddPath(ellipse.PolygonalVertexes(segments), ellipse.IsFullEllipse);
                break;
            }

            case Spline spline:
                consumed = layer.AddSpline(spline);
                break;

            case LwPolyline polyline:
                AddLwPolyline(layer, polyline, curveSegments);
                break;

            case Polyline2D polyline:
                AddPolyline2D(layer, polyline, curveSegments);
                break;

            // 3D polyline vertex locations are used directly as world points.
            case Polyline3D polyline:
                layer.AddPath(polyline.Vertices.Select(vertex => vertex.Location), polyline.IsClosed);
                break;

            // A triangle stored with its fourth corner equal to the third is reduced to three
            // corners by AddFace.
            case Face3D face:
                layer.AddFace(face.FirstCorner, face.SecondCorner, face.ThirdCorner, face.FourthCorner);
                break;

            // Solid corners are in object coordinates, so each is mapped to world space through
            // the entity's normal before becoming a face.
            case Solid solid:
                layer.AddFace(
                    ObjectToWorld(solid.FirstCorner.X, solid.FirstCorner.Y, solid.FirstCorner.Z, solid.Normal),
                    ObjectToWorld(solid.SecondCorner.X, solid.SecondCorner.Y, solid.SecondCorner.Z, solid.Normal),
                    ObjectToWorld(solid.ThirdCorner.X, solid.ThirdCorner.Y, solid.ThirdCorner.Z, solid.Normal),
                    ObjectToWorld(solid.FourthCorner.X, solid.FourthCorner.Y, solid.FourthCorner.Z, solid.Normal));
                break;

            case Mesh mesh:
                AddMesh(layer, mesh);
                break;

            case PolyfaceMesh mesh:
                AddPolyfaceMesh(layer, mesh);
                break;

            case PolygonMesh mesh:
                AddPolygonMesh(layer, mesh);
                break;

            case Point point:
                layer.AddPoint(point.Location);
                break;

            // Types without a case, such as text or dimensions, are reported as unsupported.
            default:
                consumed = false;
                break;
        }

        if (consumed)
        {
            layer.SourceEntityCount++;
        }
        else
        {
            AddUnsupported(entity, unsupportedTypes, ref unsupportedCount);
        }
    }

    /// <summary>
    /// Each span runs from vertex i to the next vertex and uses the start vertex's bulge. A closed
    /// polyline adds the span from the last vertex back to the first, using the last vertex's
    /// bulge. Every span is added as its own open path, so no single path crosses vertices.
    /// </summary>
    private static void AddLwPolyline(LayerAccumulator layer, LwPolyline polyline, int curveSegments)
    {
        int count = polyline.Vertices.Count;
        if (count < 2)
        {
            return;
        }

        // Four vertices give three spans when open and four when closed.
        int limit = polyline.IsClosed ? count : count - 1;
        for (int index = 0; index < limit; index++)
        {
            LwPolyline.Vertex start = polyline.Vertices[index];
            LwPolyline.Vertex end = polyline.Vertices[(index + 1) % count];
            List<XYZ> segmentPoints = TessellateBulge(
                start.Location.X,
                start.Location.Y,
                end.Location.X,
                end.Location.Y,
                polyline.Elevation,
                start.Bulge,
                polyline.Normal,
                curveSegments);
            layer.AddPath(segmentPoints, false);
        }
    }

    /// <summary>
    /// Same span rules as AddLwPolyline, applied to a copy of the vertex list.
    /// </summary>
    private static void AddPolyline2D(LayerAccumulator layer, Polyline2D polyline, int curveSegments)
    {
        List<Vertex2D> vertices = polyline.Vertices.ToList();
        if (vertices.Count < 2)
        {
            return;
        }

        int limit = polyline.IsClosed ? vertices.Count : vertices.Count - 1;
        for (int index = 0; index < limit; index++)
        {
            Vertex2D start = vertices[index];
            Vertex2D end = vertices[(index + 1) % vertices.Count];
            // The vertex Z stands in for the elevation only when the polyline elevation is exactly
            // zero, since double.Epsilon is the smallest positive double.
            double elevation = Math.Abs(polyline.Elevation) < double.Epsilon ? start.Location.Z : polyline.Elevation;
            List<XYZ> segmentPoints = TessellateBulge(
                start.Location.X,
                start.Location.Y,
                end.Location.X,
                end.Location.Y,
                elevation,
                start.Bulge,
                polyline.Normal,
                curveSegments);
            layer.AddPath(segmentPoints, false);
        }
    }

    /// <summary>
    /// Turns one bulged span into a point list. Bulge is the tangent of a quarter of the included
    /// angle, so the sweep is 4·atan(bulge), with positive values turning counterclockwise. The
    /// center lies a signed distance chord·(1 − b²)/(4b) from the chord midpoint along the chord's
    /// left normal. Points are spread evenly over the sweep and mapped from object to world
    /// coordinates.
    /// </summary>
    private static List<XYZ> TessellateBulge(
        double startX,
        double startY,
        double endX,
        double endY,
        double elevation,
        double bulge,
        XYZ normal,
        int curveSegments)
    {
        // A bulge below the threshold gives a straight two-point span.
        if (Math.Abs(bulge) < MinimumBulge)
        {
            return new List<XYZ>
            {
                ObjectToWorld(startX, startY, elevation, normal),
                ObjectToWorld(endX, endY, elevation, normal)
            };
        }

        double dx = endX - startX;
        double dy = endY - startY;
        double chord = Math.Sqrt(dx * dx + dy * dy);
        // Coincident endpoints with a real bulge give an empty list, so AddPath adds nothing for
        // that span.
        if (chord < double.Epsilon)
        {
            return new List<XYZ>();
        }

        double sweep = 4.0 * Math.Atan(bulge);
        double sagitta = chord * (1.0 - bulge * bulge) / (4.0 * bulge);
        double centerX = (startX + endX) * 0.5 - dy / chord * sagitta;
        double centerY = (startY + endY) * 0.5 + dx / chord * sagitta;
        double radius = Math.Sqrt((startX - centerX) * (startX - centerX) + (startY - centerY) * (startY - centerY));
        double startAngle = Math.Atan2(startY - centerY, startX - centerX);
        // For start (0,0), end (2,0) and bulge 1: sweep is π, the offset is 0, the center is
        // (1,0), the radius is 1 and the start angle is π. Angles then run π→2π through (1,−1),
        // giving 33 points at 64 segments per revolution.
        int segments = ArcSegmentCount(sweep, curveSegments);
        List<XYZ> points = new(segments + 1);
        for (int index = 0; index <= segments; index++)
        {
            double angle = startAngle + sweep * index / segments;
            points.Add(ObjectToWorld(
                centerX + radius * Math.Cos(angle),
                centerY + radius * Math.Sin(angle),
                elevation,
                normal));
        }

        return points;
    }

    /// <summary>
    /// Maps object-coordinate points to world space using the DXF arbitrary axis algorithm. When
    /// the normal is nearly parallel to Z (both X and Y under 1/64), the x axis is world Y × N;
    /// otherwise it is world Z × N. The normal (0,0,1) gives the identity. The normal (0,0,−1)
    /// gives x axis (−1,0,0) and y axis (0,1,0), so (1,2,3) becomes (−1,2,−3).
    /// </summary>
    private static XYZ ObjectToWorld(double x, double y, double z, XYZ normal)
    {
        double length = Length(normal);
        // A zero normal falls back to world Z.
        XYZ ocsZ = length > double.Epsilon ? normal / length : new XYZ(0.0, 0.0, 1.0);
        XYZ ocsX = Math.Abs(ocsZ.X) < 1.0 / 64.0 && Math.Abs(ocsZ.Y) < 1.0 / 64.0
            ? XYZ.Cross(new XYZ(0.0, 1.0, 0.0), ocsZ)
            : XYZ.Cross(new XYZ(0.0, 0.0, 1.0), ocsZ);
        ocsX /= Length(ocsX);
        XYZ ocsY = XYZ.Cross(ocsZ, ocsX);
        return ocsX * x + ocsY * y + ocsZ * z;
    }

    /// <summary>
    /// Face indexes outside the vertex list are skipped, and a face left with fewer than three
    /// valid corners is dropped by AddFace.
    /// </summary>
    private static void AddMesh(LayerAccumulator layer, Mesh mesh)
    {
        foreach (int[] faceIndexes in mesh.Faces)
        {
            List<XYZ> corners = new(faceIndexes.Length);
            foreach (int index in faceIndexes)
            {
                if (index >= 0 && index < mesh.Vertices.Count)
                {
                    corners.Add(mesh.Vertices[index]);
                }
            }

            layer.AddFace(corners);
        }
    }

    /// <summary>
    /// Face records hold four 1-based vertex numbers. Zero marks an unused corner, and the sign is
    /// discarded through Math.Abs. The record (1, −2, 3, 0) uses vertices 0, 1 and 2.
    /// </summary>
    private static void AddPolyfaceMesh(LayerAccumulator layer, PolyfaceMesh mesh)
    {
        List<XYZ> vertices = mesh.Vertices.Select(vertex => vertex.Location).ToList();
        foreach (VertexFaceRecord record in mesh.Faces)
        {
            int[] rawIndexes = { record.Index1, record.Index2, record.Index3, record.Index4 };
            List<XYZ> corners = new(4);
            foreach (int rawIndex in rawIndexes)
            {
                if (rawIndex == 0)
                {
                    continue;
                }

                int index = Math.Abs(rawIndex) - 1;
                if (index >= 0 && index < vertices.Count)
                {
                    corners.Add(vertices[index]);
                }
            }
            layer.AddFace(corners);
        }
    }

    /// <summary>
    /// Treats the vertices as an M×N grid in row-major order, with n varying fastest, and adds one
    /// quad per cell. A 3×4 grid gives 2×3 = 6 quads. The cell at m=1, n=2 starts at index 6 and
    /// uses corners 6, 10, 11 and 7. Grids smaller than 2×2 or with too few vertices add nothing.
    /// </summary>
    private static void AddPolygonMesh(LayerAccumulator layer, PolygonMesh mesh)
    {
        List<XYZ> vertices = mesh.Vertices.Select(vertex => vertex.Location).ToList();
        int mCount = mesh.MVertexCount;
        int nCount = mesh.NVertexCount;
        if (mCount < 2 || nCount < 2 || vertices.Count < mCount * nCount)
        {
            return;
        }

        for (int m = 0; m < mCount - 1; m++)
        {
            for (int n = 0; n < nCount - 1; n++)
            {
                int cornerIndex = m * nCount + n;
                layer.AddFace(vertices[cornerIndex], vertices[cornerIndex + nCount], vertices[cornerIndex + nCount + 1], vertices[cornerIndex + 1]);
            }
        }
    }

    /// <summary>
    /// Scales the per-revolution count by the share of a full turn, capped at one turn, with at
    /// least 2 segments. A sweep of π/2 at 64 gives 16, and a tiny sweep gives 2.
    /// </summary>
    private static int ArcSegmentCount(double sweep, int curveSegments)
    {
        double limitedSweep = Math.Min(Math.Abs(sweep), 2.0 * Math.PI);
        return Math.Max(2, (int)Math.Ceiling(curveSegments * limitedSweep / (2.0 * Math.PI)));
    }

    private static double Distance(XYZ first, XYZ second)
    {
        return Length(first - second);
    }

    /// <summary>
    /// Returns null for unitless drawings and for any unit without a case, so callers can tell when
    /// no physical scale is known.
    /// </summary>
    private static double? GetMetersPerDrawingUnit(UnitsType units)
    {
        return units switch
        {
            UnitsType.Inches => 0.0254,
            UnitsType.Feet => 0.30479999999999996,
            UnitsType.Miles => 1609.3439999999998,
            UnitsType.Millimeters => 0.001,
            UnitsType.Centimeters => 0.01,
            UnitsType.Meters => 1.0,
            UnitsType.Kilometers => 1000.0,
            UnitsType.Microinches => 2.54e-08,
            UnitsType.Mils => 2.54e-05,
            UnitsType.Yards => 0.9144,
            UnitsType.Angstroms => 1e-10,
            UnitsType.Nanometers => 1e-9,
            UnitsType.Microns => 1e-6,
            UnitsType.Decimeters => 0.1,
            UnitsType.Decameters => 10.0,
            UnitsType.Hectometers => 100.0,
            UnitsType.Gigameters => 1e9,
            UnitsType.AstronomicalUnits => 1.495978707e11,
            UnitsType.LightYears => 9.4607304725808e15,
            UnitsType.Parsecs => 3.085677581491367e16,
            UnitsType.USSurveyFeet => 0.3048006096012192,
            UnitsType.USSurveyInch => 0.0254000508001016,
            UnitsType.USSurveyYard => 0.9144018288036575,
            UnitsType.USSurveyMile => 1609.3472186944373,
            _ => null
        };
    }

    private static double Length(XYZ vector)
    {
        return Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
    }

    /// <summary>
    /// An entity on a blank layer name or layer "0" takes the inherited layer, and "0" at top
    /// level. A block entity on "0" inside an insert on "Doors" lands in "Doors", while one on
    /// "Hatch" stays in "Hatch".
    /// </summary>
    private static string GetEffectiveLayerName(Entity entity, string? inheritedLayer)
    {
        string? name = entity.Layer?.Name;
        if (string.IsNullOrWhiteSpace(name) || name == "0")
        {
            return string.IsNullOrWhiteSpace(inheritedLayer) ? "0" : inheritedLayer!;
        }

        return name;
    }

    private static LayerAccumulator GetLayer(Dictionary<string, LayerAccumulator> accumulators, string layerName)
    {
        if (!accumulators.TryGetValue(layerName, out LayerAccumulator? layer))
        {
            layer = new LayerAccumulator(layerName);
            accumulators.Add(layerName, layer);
        }

        return layer;
    }

    /// <summary>
    /// The DXF object name is preferred as the reported type, with the .NET type name used when the
    /// object name is null.
    /// </summary>
    private static void AddUnsupported(Entity entity, HashSet<string> unsupportedTypes, ref int unsupportedCount)
    {
        unsupportedCount++;
        unsupportedTypes.Add(entity.ObjectName ?? entity.GetType().Name);
    }

    /// <summary>
    /// Walks the SVG element tree, carrying the accumulated transform, the current layer name,
    /// whether the walk is inside a use target, and the use depth. The id index is built once up
    /// front so use references can jump anywhere in the document. Converted elements add to their
    /// layer's SourceEntityCount; rejected ones add to UnsupportedEntityCount and the shared type
    /// set.
    /// </summary>
    private sealed class SvgImportContext
    {
        private readonly Dictionary<string, XElement> elementsById;
        private readonly Dictionary<string, LayerAccumulator> accumulators;
        private readonly HashSet<string> unsupportedTypes;
        private readonly int curveSegments;
        /// <summary>
        /// Holds the hrefs currently being expanded. A use that points again at one of them,
        /// directly or through nesting, is counted unsupported, so reference cycles end.
        /// </summary>
        private readonly HashSet<string> activeUseReferences = new(StringComparer.Ordinal);

        public SvgImportContext(
            XElement root,
            Dictionary<string, LayerAccumulator> accumulators,
            HashSet<string> unsupportedTypes,
            int curveSegments)
        {
            this.accumulators = accumulators;
            this.unsupportedTypes = unsupportedTypes;
            this.curveSegments = curveSegments;
            // When several elements share an id, the first in document order is kept.
            elementsById = root.DescendantsAndSelf()
                .Select(element => new { Element = element, Id = (string?)element.Attribute("id") })
                .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                .GroupBy(item => item.Id!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().Element, StringComparer.Ordinal);
            Root = root;
        }

        private XElement Root { get; }
        public int UnsupportedEntityCount { get; private set; }

        public void Import(SvgMatrix drawingTransform)
        {
            // Elements outside any layer group go to a layer named "SVG".
            Visit(Root, drawingTransform, "SVG", referencedDefinition: false, useDepth: 0);
        }

        private void Visit(
            XElement element,
            SvgMatrix parentTransform,
            string inheritedLayer,
            bool referencedDefinition,
            int useDepth)
        {
            // A hidden element is skipped along with its whole subtree and is not counted as
            // unsupported.
            if (IsHidden(element))
            {
                return;
            }

            string name = element.Name.LocalName.ToLowerInvariant();
            // The element's own transform is multiplied on the right of its parent's, so it acts
            // on the element's coordinates first, before the parent transforms.
            SvgMatrix transform = parentTransform * ParseTransform((string?)element.Attribute("transform"));
            string layerName = GetLayerName(element, inheritedLayer);

            switch (name)
            {
                // Container elements add nothing themselves and pass the combined transform and
                // layer down to their children.
                case "svg":
                case "switch":
                case "a":
                case "g":
                    foreach (XElement child in element.Elements())
                    {
                        Visit(child, transform, layerName, referencedDefinition, useDepth);
                    }
                    return;

                // A symbol's content is drawn only when reached through a use element; a symbol
                // met during the plain walk is skipped.
                case "symbol":
                    if (referencedDefinition)
                    {
                        foreach (XElement child in element.Elements())
                        {
                            Visit(child, transform, layerName, referencedDefinition: true, useDepth);
                        }
                    }
                    return;

                // These elements are skipped without being counted as unsupported. Shapes inside
                // defs still appear when a use element refers to them, because the id index covers
                // the whole document.
                case "defs":
                case "title":
                case "desc":
                case "metadata":
                case "style":
                case "lineargradient":
                case "radialgradient":
                case "mask":
                case "clippath":
                case "pattern":
                case "filter":
                case "marker":
                    return;

                case "use":
                    ImportUse(element, transform, layerName, useDepth);
                    return;
            }

            LayerAccumulator layer = GetLayer(accumulators, layerName);
            bool consumed;
            try
            {
                consumed = name switch
                {
                    "line" => AddLine(element, transform, layer),
                    "polyline" => AddPoly(element, transform, layer, closed: false),
                    "polygon" => AddPoly(element, transform, layer, closed: true),
                    "rect" => AddRectangle(element, transform, layer),
                    "circle" => AddEllipse(element, transform, layer, circle: true),
                    "ellipse" => AddEllipse(element, transform, layer, circle: false),
                    "path" => AddPath(element, transform, layer),
                    _ => false
                };
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException or ArithmeticException)
            {
                consumed = false;
            }

            if (consumed)
            {
                layer.SourceEntityCount++;
            }
            else
            {
                // Unsupported names are the lower-cased local names, for example "text" or
                // "image".
                AddUnsupported(name);
            }
        }

        /// <summary>
        /// Expands a same-document reference of the form "#id" under the use element's transform
        /// plus its x and y offset. Missing, external, unknown or cyclic references, and nesting
        /// past the depth limit, count as one unsupported "use".
        /// </summary>
        private void ImportUse(XElement use, SvgMatrix transform, string layerName, int useDepth)
        {
            if (useDepth >= MaximumSvgUseDepth)
            {
                AddUnsupported("use");
                return;
            }

            // The href attribute is matched by local name, so both namespaced and plain href
            // attributes are accepted.
            XAttribute? hrefAttribute = use.Attributes()
                .FirstOrDefault(attribute => attribute.Name.LocalName.Equals("href", StringComparison.OrdinalIgnoreCase));
            string? href = hrefAttribute?.Value;
            if (string.IsNullOrWhiteSpace(href)
                || !href!.StartsWith("#", StringComparison.Ordinal)
                || !elementsById.TryGetValue(href.Substring(1), out XElement? target)
                || !activeUseReferences.Add(href))
            {
                AddUnsupported("use");
                return;
            }

            try
            {
                double x = GetNumber(use, "x", 0.0);
                double y = GetNumber(use, "y", 0.0);
                // The offset is applied on the right, inside the use's own transform. The target
                // is visited with the use's layer and with referencedDefinition set, so a symbol
                // target draws its children.
                Visit(target, transform * SvgMatrix.Translation(x, y), layerName, referencedDefinition: true, useDepth + 1);
            }
            finally
            {
                // Removing the href after the visit lets later siblings use the same target again.
                activeUseReferences.Remove(href);
            }
        }

        /// <summary>
        /// Missing coordinates default to 0, so a line with no attributes runs from (0,0) to (0,0)
        /// and is rejected as degenerate.
        /// </summary>
        private bool AddLine(XElement element, SvgMatrix transform, LayerAccumulator layer)
        {
            SvgPoint start = new(GetNumber(element, "x1", 0.0), GetNumber(element, "y1", 0.0));
            SvgPoint end = new(GetNumber(element, "x2", 0.0), GetNumber(element, "y2", 0.0));
            return AddLine(layer, transform, start, end);
        }

        /// <summary>
        /// Needs at least two coordinate pairs and an even number of values; an odd count rejects
        /// the whole element. "0,0 10,0 10,10" gives three points, and a polygon adds the closing
        /// segment back to (0,0).
        /// </summary>
        private bool AddPoly(XElement element, SvgMatrix transform, LayerAccumulator layer, bool closed)
        {
            List<double> values = ParseNumbers((string?)element.Attribute("points"));
            if (values.Count < 4 || values.Count % 2 != 0)
            {
                return false;
            }

            List<XYZ> points = new(values.Count / 2);
            for (int index = 0; index < values.Count; index += 2)
            {
                points.Add(ToXyz(transform.Transform(values[index], values[index + 1])));
            }

            layer.AddPath(points, closed);
            return true;
        }

        /// <summary>
        /// Missing or non-positive width or height rejects the rectangle. A single given corner
        /// radius is used for both axes, and each radius is clamped to half the side. With width
        /// 10, height 4 and rx 3, ry also becomes 3 and is then clamped to 2.
        /// </summary>
        private bool AddRectangle(XElement element, SvgMatrix transform, LayerAccumulator layer)
        {
            double x = GetNumber(element, "x", 0.0);
            double y = GetNumber(element, "y", 0.0);
            double width = GetNumber(element, "width", double.NaN);
            double height = GetNumber(element, "height", double.NaN);
            if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0.0 || height <= 0.0)
            {
                return false;
            }

            double? rx = GetOptionalNumber(element, "rx");
            double? ry = GetOptionalNumber(element, "ry");
            double radiusX = Math.Max(0.0, rx ?? ry ?? 0.0);
            double radiusY = Math.Max(0.0, ry ?? rx ?? 0.0);
            radiusX = Math.Min(radiusX, width * 0.5);
            radiusY = Math.Min(radiusY, height * 0.5);

            // If either radius is zero, the outline is four straight edges.
            if (radiusX <= 0.0 || radiusY <= 0.0)
            {
                SvgPoint[] corners =
                {
                    new(x, y),
                    new(x + width, y),
                    new(x + width, y + height),
                    new(x, y + height)
                };
                for (int index = 0; index < corners.Length; index++)
                {
                    AddLine(layer, transform, corners[index], corners[(index + 1) % corners.Length]);
                }
                return true;
            }

            // Standard handle ratio, 4(√2 − 1)/3, for approximating a quarter ellipse with one
            // cubic.
            const double arcConstant = 0.5522847498307936;
            SvgPoint topStart = new(x + radiusX, y);
            SvgPoint topEnd = new(x + width - radiusX, y);
            SvgPoint rightStart = new(x + width, y + radiusY);
            SvgPoint rightEnd = new(x + width, y + height - radiusY);
            SvgPoint bottomStart = new(x + width - radiusX, y + height);
            SvgPoint bottomEnd = new(x + radiusX, y + height);
            SvgPoint leftStart = new(x, y + height - radiusY);
            SvgPoint leftEnd = new(x, y + radiusY);

            // The outline is built in order: top edge, corner, right edge, corner, bottom, corner,
            // left, corner. Each corner cubic starts where the previous edge ends, so the pieces
            // meet end to end.
            AddLine(layer, transform, topStart, topEnd);
            AddCubic(layer, transform, topEnd, new SvgPoint(topEnd.X + arcConstant * radiusX, topEnd.Y), new SvgPoint(rightStart.X, rightStart.Y - arcConstant * radiusY), rightStart);
            AddLine(layer, transform, rightStart, rightEnd);
            AddCubic(layer, transform, rightEnd, new SvgPoint(rightEnd.X, rightEnd.Y + arcConstant * radiusY), new SvgPoint(bottomStart.X + arcConstant * radiusX, bottomStart.Y), bottomStart);
            AddLine(layer, transform, bottomStart, bottomEnd);
            AddCubic(layer, transform, bottomEnd, new SvgPoint(bottomEnd.X - arcConstant * radiusX, bottomEnd.Y), new SvgPoint(leftStart.X, leftStart.Y + arcConstant * radiusY), leftStart);
            AddLine(layer, transform, leftStart, leftEnd);
            AddCubic(layer, transform, leftEnd, new SvgPoint(leftEnd.X, leftEnd.Y - arcConstant * radiusY), new SvgPoint(topStart.X - arcConstant * radiusX, topStart.Y), topStart);
            return true;
        }

        /// <summary>
        /// Maps the center and two axis endpoints through the transform. A circle whose images stay
        /// perpendicular and equal in length becomes one exact circle curve. Every other case,
        /// including all ellipse elements, becomes four cubic quarter arcs. Missing or non-positive
        /// radii reject the element.
        /// </summary>
        private bool AddEllipse(XElement element, SvgMatrix transform, LayerAccumulator layer, bool circle)
        {
            double cx = GetNumber(element, "cx", 0.0);
            double cy = GetNumber(element, "cy", 0.0);
            double radiusX = GetNumber(element, circle ? "r" : "rx", double.NaN);
            double radiusY = circle ? radiusX : GetNumber(element, "ry", double.NaN);
            if (!double.IsFinite(radiusX) || !double.IsFinite(radiusY) || radiusX <= 0.0 || radiusY <= 0.0)
            {
                return false;
            }

            SvgPoint center = transform.Transform(cx, cy);
            SvgPoint xPoint = transform.Transform(cx + radiusX, cy);
            SvgPoint yPoint = transform.Transform(cx, cy + radiusY);
            SvgPoint xAxis = xPoint - center;
            SvgPoint yAxis = yPoint - center;
            double xLength = xAxis.Length;
            double yLength = yAxis.Length;
            double dot = Math.Abs(SvgPoint.Dot(xAxis, yAxis));
            double magnitude = xLength * yLength;

            if (circle && xLength > 1e-12 && yLength > 1e-12
                && dot <= Math.Max(1.0, magnitude) * MinimumBulge
                && Math.Abs(xLength - yLength) <= Math.Max(xLength, yLength) * MinimumBulge)
            {
                IwVector3d xDirection = ToIwVector(xAxis / xLength);
                IwVector3d yDirection = ToIwVector(yAxis / yLength);
                // A negative cross product means the transform reverses orientation, as the
                // default y-flip does. The y direction is negated so the circle frame stays
                // right-handed.
                if (xAxis.X * yAxis.Y - xAxis.Y * yAxis.X < 0.0)
                {
                    yDirection = -yDirection;
                }

                IwVector3d curveCenter = ToIwVector(center);
                IwExtent1d full = new(0.0, 360.0);
                // The radius is the mean of the two transformed axis lengths, which agree within
                // the tolerance just tested.
                layer.AddCurve(new IwBSCircle(curveCenter, xDirection, yDirection, full, (xLength + yLength) * 0.5));
                return true;
            }

            AddEllipseAsCubics(layer, transform, cx, cy, radiusX, radiusY);
            return true;
        }

        /// <summary>
        /// A path with no data is unsupported. Otherwise the parser's result decides, and it is
        /// false when nothing was drawn or the data was malformed.
        /// </summary>
        private bool AddPath(XElement element, SvgMatrix transform, LayerAccumulator layer)
        {
            string? data = (string?)element.Attribute("d");
            if (string.IsNullOrWhiteSpace(data))
            {
                return false;
            }

            SvgPathParser parser = new(this, layer, transform, data!);
            return parser.Parse();
        }

        public bool AddLine(LayerAccumulator layer, SvgMatrix transform, SvgPoint start, SvgPoint end)
        {
            SvgPoint worldStart = transform.Transform(start);
            SvgPoint worldEnd = transform.Transform(end);
            // The degenerate test uses transformed points; a squared distance of 1e-12 means a
            // length of 1e-6.
            if (worldStart.DistanceSquared(worldEnd) <= 1e-12)
            {
                return false;
            }

            layer.AddSegment(ToXyz(worldStart), ToXyz(worldEnd));
            return true;
        }

        /// <summary>
        /// The four points are transformed before the curve is built. The result reports whether a
        /// curve object was produced.
        /// </summary>
        public bool AddCubic(LayerAccumulator layer, SvgMatrix transform, SvgPoint start, SvgPoint control1, SvgPoint control2, SvgPoint end)
        {
            IwTArray<IwVector3d> controlPoints = new()
            {
                ToIwVector(transform.Transform(start)),
                ToIwVector(transform.Transform(control1)),
                ToIwVector(transform.Transform(control2)),
                ToIwVector(transform.Transform(end))
            };
            IwBSplineCurve.CreateControlPointCurve(3, 3, controlPoints, null, false, out IwBSplineCurve curve);
            layer.AddCurve(curve);
            return curve != null;
        }

        /// <summary>
        /// Quadratic counterpart of AddCubic, passing three transformed points to a degree-2
        /// control-point curve.
        /// </summary>
        public bool AddQuadratic(LayerAccumulator layer, SvgMatrix transform, SvgPoint start, SvgPoint control, SvgPoint end)
        {
            IwTArray<IwVector3d> controlPoints = new()
            {
                ToIwVector(transform.Transform(start)),
                ToIwVector(transform.Transform(control)),
                ToIwVector(transform.Transform(end))
            };
            IwBSplineCurve.CreateControlPointCurve(3, 2, controlPoints, null, false, out IwBSplineCurve curve);
            layer.AddCurve(curve);
            return curve != null;
        }

        /// <summary>
        /// Converts an SVG endpoint arc to center form and emits it as cubic pieces. Coincident
        /// endpoints add nothing, and a zero radius becomes a straight line. Otherwise the half
        /// chord is rotated into the ellipse frame, radii that are too small are enlarged, the
        /// center and angles are found, the sweep direction follows the sweep flag, and the arc is
        /// cut into pieces of at most 90°.
        /// </summary>
        public bool AddArc(
            LayerAccumulator layer,
            SvgMatrix transform,
            SvgPoint start,
            double radiusX,
            double radiusY,
            double rotationDegrees,
            bool largeArc,
            bool sweep,
            SvgPoint end)
        {
            radiusX = Math.Abs(radiusX);
            radiusY = Math.Abs(radiusY);
            if (start.DistanceSquared(end) <= 1e-24)
            {
                return false;
            }

            if (radiusX <= 1e-12 || radiusY <= 1e-12)
            {
                return AddLine(layer, transform, start, end);
            }

            double phi = IwMath.DegreesToRadians(rotationDegrees % 360.0);
            double cosine = Math.Cos(phi);
            double sine = Math.Sin(phi);
            double dx = (start.X - end.X) * 0.5;
            double dy = (start.Y - end.Y) * 0.5;
            double x1 = cosine * dx + sine * dy;
            double y1 = -sine * dx + cosine * dy;
            // For start (0,0), end (10,0), rx = ry = 1 and no rotation: x1 = −5 and y1 = 0, so
            // this ratio is 25. Both radii grow by a factor of 5, making the arc a half circle
            // centred on the chord midpoint.
            double radiusScale = x1 * x1 / (radiusX * radiusX) + y1 * y1 / (radiusY * radiusY);
            if (radiusScale > 1.0)
            {
                double scale = Math.Sqrt(radiusScale);
                radiusX *= scale;
                radiusY *= scale;
            }

            double radiusXSquared = radiusX * radiusX;
            double radiusYSquared = radiusY * radiusY;
            double numerator = radiusXSquared * radiusYSquared
                - radiusXSquared * y1 * y1
                - radiusYSquared * x1 * x1;
            double denominator = radiusXSquared * y1 * y1 + radiusYSquared * x1 * x1;
            // A vanishing denominator leaves the center at the chord midpoint. Clamping the ratio
            // at zero absorbs rounding after radii were enlarged.
            double factor = denominator <= 1e-24
                ? 0.0
                : Math.Sqrt(Math.Max(0.0, numerator / denominator));
            // Two centers fit the endpoints; the sign choice picks the one matching the large-arc
            // and sweep flags together.
            if (largeArc == sweep)
            {
                factor = -factor;
            }

            double cxPrime = factor * radiusX * y1 / radiusY;
            double cyPrime = factor * -radiusY * x1 / radiusX;
            double centerX = cosine * cxPrime - sine * cyPrime + (start.X + end.X) * 0.5;
            double centerY = sine * cxPrime + cosine * cyPrime + (start.Y + end.Y) * 0.5;

            SvgPoint startVector = new((x1 - cxPrime) / radiusX, (y1 - cyPrime) / radiusY);
            SvgPoint endVector = new((-x1 - cxPrime) / radiusX, (-y1 - cyPrime) / radiusY);
            double startAngle = SignedAngle(new SvgPoint(1.0, 0.0), startVector);
            double sweepAngle = SignedAngle(startVector, endVector);
            // Forces the sweep sign to match the flag: a positive angle with sweep 0 loses a full
            // turn, and a negative angle with sweep 1 gains one.
            if (!sweep && sweepAngle > 0.0)
            {
                sweepAngle -= 2.0 * Math.PI;
            }
            else if (sweep && sweepAngle < 0.0)
            {
                sweepAngle += 2.0 * Math.PI;
            }

            // A sweep of 3π/2 gives three 90° pieces. The cap at curveSegments, which is at least
            // 8, only limits very long sweeps.
            int segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweepAngle) / (Math.PI / 2.0)));
            segments = Math.Min(segments, curveSegments);
            double step = sweepAngle / segments;
            bool addedGeometry = false;

            for (int index = 0; index < segments; index++)
            {
                double angle1 = startAngle + step * index;
                double angle2 = angle1 + step;
                // Handle length for a piece of angle Δ is 4/3·tan(Δ/4). For Δ = π/2 this is about
                // 0.5523, the same ratio used for rectangle corners.
                double k = 4.0 / 3.0 * Math.Tan((angle2 - angle1) / 4.0);
                SvgPoint p1 = EllipsePoint(centerX, centerY, radiusX, radiusY, cosine, sine, angle1);
                SvgPoint p2 = EllipsePoint(centerX, centerY, radiusX, radiusY, cosine, sine, angle2);
                SvgPoint t1 = EllipseDerivative(radiusX, radiusY, cosine, sine, angle1);
                SvgPoint t2 = EllipseDerivative(radiusX, radiusY, cosine, sine, angle2);
                addedGeometry |= AddCubic(layer, transform, p1, p1 + k * t1, p2 - k * t2, p2);
            }

            return addedGeometry;
        }

        /// <summary>
        /// Builds four quarter arcs in untransformed coordinates and transforms only their control
        /// points, so skewed and non-uniformly scaled ellipses keep their shape. The arcs start at
        /// +x and go through +y, −x and −y.
        /// </summary>
        private static void AddEllipseAsCubics(LayerAccumulator layer, SvgMatrix transform, double centerX, double centerY, double radiusX, double radiusY)
        {
            const double constant = 0.5522847498307936;
            SvgPoint[] anchors =
            {
                new(centerX + radiusX, centerY),
                new(centerX, centerY + radiusY),
                new(centerX - radiusX, centerY),
                new(centerX, centerY - radiusY)
            };
            SvgPoint[] outgoing =
            {
                new(centerX + radiusX, centerY + constant * radiusY),
                new(centerX - constant * radiusX, centerY + radiusY),
                new(centerX - radiusX, centerY - constant * radiusY),
                new(centerX + constant * radiusX, centerY - radiusY)
            };
            SvgPoint[] incoming =
            {
                new(centerX + constant * radiusX, centerY + radiusY),
                new(centerX - radiusX, centerY + constant * radiusY),
                new(centerX - constant * radiusX, centerY - radiusY),
                new(centerX + radiusX, centerY - constant * radiusY)
            };
            for (int index = 0; index < 4; index++)
            {
                int next = (index + 1) % 4;
                IwTArray<IwVector3d> controlPoints = new()
                {
                    ToIwVector(transform.Transform(anchors[index])),
                    ToIwVector(transform.Transform(outgoing[index])),
                    ToIwVector(transform.Transform(incoming[index])),
                    ToIwVector(transform.Transform(anchors[next]))
                };
                IwBSplineCurve.CreateControlPointCurve(3, 3, controlPoints, null, false, out IwBSplineCurve curve);
                layer.AddCurve(curve);
            }
        }

        private static SvgPoint EllipsePoint(double centerX, double centerY, double radiusX, double radiusY, double cosine, double sine, double angle)
        {
            double x = radiusX * Math.Cos(angle);
            double y = radiusY * Math.Sin(angle);
            return new SvgPoint(
                centerX + cosine * x - sine * y,
                centerY + sine * x + cosine * y);
        }

        private static SvgPoint EllipseDerivative(double radiusX, double radiusY, double cosine, double sine, double angle)
        {
            double x = -radiusX * Math.Sin(angle);
            double y = radiusY * Math.Cos(angle);
            return new SvgPoint(
                cosine * x - sine * y,
                sine * x + cosine * y);
        }

        /// <summary>
        /// Returns the angle that turns the first vector onto the second, in the range −π to π,
        /// with counterclockwise positive.
        /// </summary>
        private static double SignedAngle(SvgPoint first, SvgPoint second)
        {
            double cross = first.X * second.Y - first.Y * second.X;
            double dot = SvgPoint.Dot(first, second);
            return Math.Atan2(cross, dot);
        }

        private void AddUnsupported(string elementName)
        {
            UnsupportedEntityCount++;
            unsupportedTypes.Add(elementName);
        }

        /// <summary>
        /// Only g elements whose groupmode attribute (matched by local name) equals "layer" start a
        /// new layer. The name is the label attribute, else the id, trimmed. A blank name keeps the
        /// inherited layer.
        /// </summary>
        private static string GetLayerName(XElement element, string inheritedLayer)
        {
            if (!element.Name.LocalName.Equals("g", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(element.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName.Equals("groupmode", StringComparison.OrdinalIgnoreCase))?.Value, "layer", StringComparison.OrdinalIgnoreCase))
            {
                return inheritedLayer;
            }

            string? label = element.Attributes()
                .FirstOrDefault(attribute => attribute.Name.LocalName.Equals("label", StringComparison.OrdinalIgnoreCase))
                ?.Value;
            label ??= (string?)element.Attribute("id");
            return string.IsNullOrWhiteSpace(label) ? inheritedLayer : label!.Trim();
        }

        /// <summary>
        /// Checks the element's own display and visibility attributes and its inline style. Spaces
        /// are removed and the style is lower-cased first, so "Display : NONE" also hides the
        /// element. Styles from stylesheets or classes are not considered.
        /// </summary>
        private static bool IsHidden(XElement element)
        {
            string? display = (string?)element.Attribute("display");
            string? visibility = (string?)element.Attribute("visibility");
            if (string.Equals(display?.Trim(), "none", StringComparison.OrdinalIgnoreCase)
                || string.Equals(visibility?.Trim(), "hidden", StringComparison.OrdinalIgnoreCase)
                || string.Equals(visibility?.Trim(), "collapse", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string? style = ((string?)element.Attribute("style"))?.Replace(" ", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
            return style?.Contains("display:none", StringComparison.Ordinal) == true
                || style?.Contains("visibility:hidden", StringComparison.Ordinal) == true
                || style?.Contains("visibility:collapse", StringComparison.Ordinal) == true;
        }
    }

    /// <summary>
    /// Holds the viewBox vertical range used for the y-flip and the meters represented by one user
    /// unit.
    /// </summary>
    private readonly struct SvgViewport
    {
        public SvgViewport(double minY, double height, double metersPerUserUnit)
        {
            MinY = minY;
            Height = height;
            MetersPerUserUnit = metersPerUserUnit;
        }

        public double MinY { get; }
        public double Height { get; }
        public double MetersPerUserUnit { get; }

        /// <summary>
        /// Maps y to 2·minY + height − y, flipping the axis while keeping the viewBox's y range.
        /// With viewBox "0 0 100 50", y = 0 becomes 50 and y = 50 becomes 0. Without a positive
        /// height, the flip is about the x axis.
        /// </summary>
        public SvgMatrix CreateDrawingTransform()
        {
            double yOffset = Height > 0.0 ? 2.0 * MinY + Height : 0.0;
            return new SvgMatrix(1, 0, 0, -1, 0, yOffset);
        }

        /// <summary>
        /// A viewBox counts only with four numbers and positive width and height. Without one, the
        /// height is the bare number from the height attribute, with any unit ignored. Scale
        /// defaults to one CSS pixel per unit. With a viewBox, an absolute width sets the scale,
        /// else an absolute height. For width "210mm" and viewBox width 210, each unit is 0.001 m.
        /// </summary>
        public static SvgViewport FromRoot(XElement root)
        {
            List<double> viewBox = ParseNumbers((string?)root.Attribute("viewBox"));
            bool hasViewBox = viewBox.Count == 4 && viewBox[2] > 0.0 && viewBox[3] > 0.0;
            double minY = hasViewBox ? viewBox[1] : 0.0;
            double height = hasViewBox ? viewBox[3] : ParseSvgLength((string?)root.Attribute("height")).Value;
            double metersPerUserUnit = 0.0254 / SvgPixelsPerInch;

            if (hasViewBox)
            {
                SvgLength widthLength = ParseSvgLength((string?)root.Attribute("width"));
                SvgLength heightLength = ParseSvgLength((string?)root.Attribute("height"));
                if (widthLength.Meters is { } meterWidth && viewBox[2] > 0.0)
                {
                    metersPerUserUnit = meterWidth / viewBox[2];
                }
                else if (heightLength.Meters is { } meterHeight && viewBox[3] > 0.0)
                {
                    metersPerUserUnit = meterHeight / viewBox[3];
                }
            }

            return new SvgViewport(minY, height, metersPerUserUnit);
        }
    }

    /// <summary>
    /// Reads SVG path data token by token, keeping the pen position and reflection state, and sends
    /// each segment to the context's Add methods. Coordinates stay in untransformed user space
    /// until those methods apply the transform.
    /// </summary>
    private sealed class SvgPathParser
    {
        private readonly SvgImportContext context;
        private readonly LayerAccumulator layer;
        private readonly SvgMatrix transform;
        private readonly List<string> tokens;
        private int index;
        /// <summary>
        /// Pen position in untransformed coordinates; it starts at (0,0), so a leading relative
        /// move is measured from the origin.
        /// </summary>
        private SvgPoint current;
        private SvgPoint subpathStart;
        /// <summary>
        /// Last second cubic control and last quadratic control, which S and T reflect through the
        /// pen position to get their implied first control.
        /// </summary>
        private SvgPoint lastCubicControl;
        private SvgPoint lastQuadraticControl;
        /// <summary>
        /// Only a preceding C/S, or Q/T, allows reflection; any other command makes S and T use the
        /// pen position as the implied control.
        /// </summary>
        private char previousCommand;
        private bool addedGeometry;

        public SvgPathParser(SvgImportContext context, LayerAccumulator layer, SvgMatrix transform, string data)
        {
            this.context = context;
            this.layer = layer;
            this.transform = transform;
            tokens = SvgPathTokenRegex.Matches(data).Select(match => match.Value).ToList();
        }

        /// <summary>
        /// Each pass either reads a command letter or reuses the current one for implicitly
        /// repeated arguments. Numbers before any command, or a command without one complete
        /// argument group, end the parse with false. Segments already added before that point stay
        /// in the layer.
        /// </summary>
        public bool Parse()
        {
            char command = '\0';
            while (index < tokens.Count)
            {
                if (IsCommand(tokens[index]))
                {
                    command = tokens[index++][0];
                }
                else if (command == '\0')
                {
                    return false;
                }

                bool relative = char.IsLower(command);
                char normalized = char.ToUpperInvariant(command);
                switch (normalized)
                {
                    // The first pair moves the pen and starts a subpath. Later pairs are implicit
                    // line-tos, and the command becomes l or L so repeats after this pass continue
                    // as lines.
                    case 'M':
                        if (!HasNumbers(2))
                        {
                            return false;
                        }
                        current = ReadPoint(relative);
                        subpathStart = current;
                        ResetControls();
                        previousCommand = command;
                        command = relative ? 'l' : 'L';
                        while (HasNumbers(2))
                        {
                            SvgPoint point = ReadPoint(relative);
                            AddLineTo(point, command);
                        }
                        break;

                    case 'L':
                        if (!HasNumbers(2)) return false;
                        while (HasNumbers(2)) AddLineTo(ReadPoint(relative), command);
                        break;

                    // Horizontal lines keep the current y; a relative value adds to the current x.
                    case 'H':
                        if (!HasNumbers(1)) return false;
                        while (HasNumbers(1))
                        {
                            double x = ReadNumber();
                            AddLineTo(new SvgPoint(relative ? current.X + x : x, current.Y), command);
                        }
                        break;

                    // Vertical lines keep the current x; a relative value adds to the current y.
                    case 'V':
                        if (!HasNumbers(1)) return false;
                        while (HasNumbers(1))
                        {
                            double y = ReadNumber();
                            AddLineTo(new SvgPoint(current.X, relative ? current.Y + y : y), command);
                        }
                        break;

                    case 'C':
                        if (!HasNumbers(6)) return false;
                        while (HasNumbers(6))
                        {
                            // Each point is read relative to the pen at the start of the segment,
                            // since current only moves after all three are read.
                            SvgPoint control1 = ReadPoint(relative);
                            SvgPoint control2 = ReadPoint(relative);
                            SvgPoint end = ReadPoint(relative);
                            addedGeometry |= context.AddCubic(layer, transform, current, control1, control2, end);
                            current = end;
                            lastCubicControl = control2;
                            // After a cubic, the quadratic control resets to the pen, so a later T
                            // that follows this cubic uses the pen as its control.
                            lastQuadraticControl = current;
                            previousCommand = command;
                        }
                        break;

                    case 'S':
                        if (!HasNumbers(4)) return false;
                        while (HasNumbers(4))
                        {
                            char p = char.ToUpperInvariant(previousCommand);
                            // Reflects the last control through the pen: pen (10,0) with last
                            // control (8,2) gives (12,−2). After any other command the pen itself
                            // is used.
                            SvgPoint control1 = p == 'C' || p == 'S' ? 2.0 * current - lastCubicControl : current;
                            SvgPoint control2 = ReadPoint(relative);
                            SvgPoint end = ReadPoint(relative);
                            addedGeometry |= context.AddCubic(layer, transform, current, control1, control2, end);
                            current = end;
                            lastCubicControl = control2;
                            lastQuadraticControl = current;
                            previousCommand = command;
                        }
                        break;

                    case 'Q':
                        if (!HasNumbers(4)) return false;
                        while (HasNumbers(4))
                        {
                            SvgPoint control = ReadPoint(relative);
                            SvgPoint end = ReadPoint(relative);
                            addedGeometry |= context.AddQuadratic(layer, transform, current, control, end);
                            current = end;
                            lastQuadraticControl = control;
                            lastCubicControl = current;
                            previousCommand = command;
                        }
                        break;

                    case 'T':
                        if (!HasNumbers(2)) return false;
                        while (HasNumbers(2))
                        {
                            char p = char.ToUpperInvariant(previousCommand);
                            // Same reflection for quadratics, applied only after Q or T.
                            SvgPoint control = p == 'Q' || p == 'T' ? 2.0 * current - lastQuadraticControl : current;
                            SvgPoint end = ReadPoint(relative);
                            addedGeometry |= context.AddQuadratic(layer, transform, current, control, end);
                            current = end;
                            lastQuadraticControl = control;
                            lastCubicControl = current;
                            previousCommand = command;
                        }
                        break;

                    case 'A':
                        if (!HasNumbers(7)) return false;
                        while (HasNumbers(7))
                        {
                            double radiusX = ReadNumber();
                            double radiusY = ReadNumber();
                            double rotation = ReadNumber();
                            // Flags are read as ordinary numbers, and any value above 0.5 in size
                            // counts as set.
                            bool largeArc = Math.Abs(ReadNumber()) > 0.5;
                            bool sweep = Math.Abs(ReadNumber()) > 0.5;
                            SvgPoint end = ReadPoint(relative);
                            addedGeometry |= context.AddArc(layer, transform, current, radiusX, radiusY, rotation, largeArc, sweep, end);
                            current = end;
                            ResetControls();
                            previousCommand = command;
                        }
                        break;

                    // Close draws back to the subpath start and clears the command, so numbers
                    // right after Z with no new letter fail the parse.
                    case 'Z':
                        addedGeometry |= context.AddLine(layer, transform, current, subpathStart);
                        current = subpathStart;
                        ResetControls();
                        previousCommand = command;
                        command = '\0';
                        break;

                    default:
                        return false;
                }
            }

            return addedGeometry;
        }

        /// <summary>
        /// Straight segments reset both reflection controls to the new pen position.
        /// </summary>
        private void AddLineTo(SvgPoint end, char command)
        {
            addedGeometry |= context.AddLine(layer, transform, current, end);
            current = end;
            ResetControls();
            previousCommand = command;
        }

        private SvgPoint ReadPoint(bool relative)
        {
            double x = ReadNumber();
            double y = ReadNumber();
            return relative ? new SvgPoint(current.X + x, current.Y + y) : new SvgPoint(x, y);
        }

        /// <summary>
        /// Called only after HasNumbers has confirmed the tokens are not commands, so every token
        /// parsed here came from the number pattern.
        /// </summary>
        private double ReadNumber()
        {
            return double.Parse(tokens[index++], NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True only when the next count tokens all exist and none is a command letter. This is how
        /// each command finds where its repeated argument groups end.
        /// </summary>
        private bool HasNumbers(int count)
        {
            if (index + count > tokens.Count)
            {
                return false;
            }

            for (int offset = 0; offset < count; offset++)
            {
                if (IsCommand(tokens[index + offset]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tokens come from the path pattern, so a single letter is always one of the command
        /// letters it accepts.
        /// </summary>
        private static bool IsCommand(string token)
        {
            return token.Length == 1 && char.IsLetter(token[0]);
        }

        private void ResetControls()
        {
            lastCubicControl = current;
            lastQuadraticControl = current;
        }
    }

    /// <summary>
    /// Value is the bare number. Meters is null for relative or unknown units such as % or em.
    /// </summary>
    private readonly struct SvgLength
    {
        public SvgLength(double value, double? meters)
        {
            Value = value;
            Meters = meters;
        }

        public double Value { get; }
        public double? Meters { get; }
    }

    private readonly struct SvgPoint
    {
        public SvgPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);

        public double DistanceSquared(SvgPoint other)
        {
            double dx = X - other.X;
            double dy = Y - other.Y;
            return dx * dx + dy * dy;
        }

        public static double Dot(SvgPoint first, SvgPoint second)
        {
            return first.X * second.X + first.Y * second.Y;
        }

        public static SvgPoint operator +(SvgPoint first, SvgPoint second)
        {
            return new SvgPoint(first.X + second.X, first.Y + second.Y);
        }

        public static SvgPoint operator -(SvgPoint first, SvgPoint second)
        {
            return new SvgPoint(first.X - second.X, first.Y - second.Y);
        }

        public static SvgPoint operator *(double scale, SvgPoint point)
        {
            return new SvgPoint(scale * point.X, scale * point.Y);
        }

        public static SvgPoint operator /(SvgPoint point, double divisor)
        {
            return new SvgPoint(point.X / divisor, point.Y / divisor);
        }
    }

    /// <summary>
    /// Affine matrix in the SVG [a b c d e f] layout: x' = a·x + c·y + e and y' = b·x + d·y + f.
    /// </summary>
    private readonly struct SvgMatrix
    {
        public SvgMatrix(double a, double b, double c, double d, double e, double f)
        {
            A = a;
            B = b;
            C = c;
            D = d;
            E = e;
            F = f;
        }

        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }
        public double E { get; }
        public double F { get; }

        public static SvgMatrix Identity => new SvgMatrix(1, 0, 0, 1, 0, 0);
        public static SvgMatrix Translation(double x, double y) => new SvgMatrix(1, 0, 0, 1, x, y);

        public SvgPoint Transform(double x, double y)
        {
            return new SvgPoint(
                A * x + C * y + E,
                B * x + D * y + F);
        }

        public SvgPoint Transform(SvgPoint point)
        {
            return Transform(point.X, point.Y);
        }

        /// <summary>
        /// (L × R) applied to a point equals L applied to R applied to that point, so the right
        /// operand acts first.
        /// </summary>
        public static SvgMatrix operator *(SvgMatrix left, SvgMatrix right)
        {
            return new SvgMatrix(
                left.A * right.A + left.C * right.B,
                left.B * right.A + left.D * right.B,
                left.A * right.C + left.C * right.D,
                left.B * right.C + left.D * right.D,
                left.A * right.E + left.C * right.F + left.E,
                left.B * right.E + left.D * right.F + left.F);
        }
    }

    /// <summary>
    /// Parses the file as XML, reads the viewport, walks the elements with the y-flip transform,
    /// and builds one sketch per non-empty layer. The unit name is fixed and the scale comes from
    /// the viewport. DTD processing is prohibited, so a file with a DOCTYPE raises XmlException and
    /// is reported as unreadable.
    /// </summary>
    private static CadDrawingImportResult ReadSvg(string fileName, int curveSegments)
    {
        curveSegments = Math.Max(8, curveSegments);
        XDocument document;
        try
        {
            XmlReaderSettings settings = new()
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using FileStream stream = File.OpenRead(fileName);
            using XmlReader reader = XmlReader.Create(stream, settings);
            document = XDocument.Load(reader, LoadOptions.None);
        }
        catch (Exception exception) when (exception is XmlException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException("Unable to read the SVG drawing.", exception);
        }

        XElement? root = document.Root;
        // The root is matched by local name ignoring case, so the namespace does not matter.
        if (root == null || !root.Name.LocalName.Equals("svg", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The file does not contain an SVG root element.");
        }

        SvgViewport viewport = SvgViewport.FromRoot(root);
        Dictionary<string, LayerAccumulator> accumulators = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> unsupportedTypes = new(StringComparer.OrdinalIgnoreCase);
        SvgImportContext context = new(root, accumulators, unsupportedTypes, curveSegments);
        context.Import(viewport.CreateDrawingTransform());

        List<CadDrawingLayerGeometry> geometries = new();
        foreach (LayerAccumulator layer in accumulators.Values.OrderBy(layer => layer.Name, StringComparer.OrdinalIgnoreCase))
        {
            IwSketch? sketch = layer.Build();
            if (sketch != null)
            {
                geometries.Add(new CadDrawingLayerGeometry(layer.Name, sketch, layer.SourceEntityCount));
            }
        }

        return new CadDrawingImportResult(
            geometries,
            context.UnsupportedEntityCount,
            unsupportedTypes.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray(),
            "SVG user units",
            viewport.MetersPerUserUnit);
    }

    /// <summary>
    /// Multiplies the listed functions left to right, so the first one listed is applied last.
    /// "translate(10,0) scale(2)" maps (1,1) to (2,2), then to (12,2). Unknown functions, or
    /// functions with too few values, become identity.
    /// </summary>
    private static SvgMatrix ParseTransform(string? transformText)
    {
        if (string.IsNullOrWhiteSpace(transformText))
        {
            return SvgMatrix.Identity;
        }

        SvgMatrix result = SvgMatrix.Identity;
        foreach (Match match in Regex.Matches(
            transformText!,
            @"(?<name>[A-Za-z]+)\s*\((?<values>[^)]*)\)",
            RegexOptions.CultureInvariant))
        {
            List<double> values = ParseNumbers(match.Groups["values"].Value);
            SvgMatrix next = match.Groups["name"].Value.ToLowerInvariant() switch
            {
                "matrix" when values.Count >= 6 => new SvgMatrix(values[0], values[1], values[2], values[3], values[4], values[5]),
                "translate" when values.Count >= 1 => SvgMatrix.Translation(values[0], values.Count >= 2 ? values[1] : 0.0),
                "scale" when values.Count >= 1 => new SvgMatrix(values[0], 0, 0, values.Count >= 2 ? values[1] : values[0], 0, 0),
                "rotate" when values.Count >= 1 => CreateRotation(values),
                "skewx" when values.Count >= 1 => new SvgMatrix(1, 0, Math.Tan(IwMath.DegreesToRadians(values[0])), 1, 0, 0),
                "skewy" when values.Count >= 1 => new SvgMatrix(1, Math.Tan(IwMath.DegreesToRadians(values[0])), 0, 1, 0, 0),
                _ => SvgMatrix.Identity
            };
            result *= next;
        }

        return result;
    }

    /// <summary>
    /// With a center, the result is translate(cx,cy) × rotate × translate(−cx,−cy), turning about
    /// that point. With two values, the second is ignored and the rotation is about the origin.
    /// </summary>
    private static SvgMatrix CreateRotation(IReadOnlyList<double> values)
    {
        double radians = IwMath.DegreesToRadians(values[0]);
        double cosine = Math.Cos(radians);
        double sine = Math.Sin(radians);
        SvgMatrix rotation = new(cosine, sine, -sine, cosine, 0, 0);
        if (values.Count < 3)
        {
            return rotation;
        }

        return SvgMatrix.Translation(values[1], values[2])
            * rotation
            * SvgMatrix.Translation(-values[1], -values[2]);
    }

    /// <summary>
    /// Blank text gives an empty list; otherwise every number substring is parsed with the
    /// invariant culture.
    /// </summary>
    private static List<double> ParseNumbers(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new List<double>();
        }

        return SvgNumberRegex.Matches(text!)
            .Select(match => double.Parse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture))
            .ToList();
    }

    private static double GetNumber(XElement element, string attributeName, double defaultValue)
    {
        return GetOptionalNumber(element, attributeName) ?? defaultValue;
    }

    /// <summary>
    /// Takes the first number in the attribute and ignores units, so "10px" and "50%" both give 10
    /// and 50. A missing attribute or one without a number gives null.
    /// </summary>
    private static double? GetOptionalNumber(XElement element, string attributeName)
    {
        string? value = (string?)element.Attribute(attributeName);
        Match match = SvgNumberRegex.Match(value ?? string.Empty);
        return match.Success
            ? double.Parse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// The whole text must be one number followed by optional letters or %. Px and bare numbers use
    /// 96 per inch, and q is a quarter millimetre. "2in" gives 0.0508 m, while "%" or "em" gives a
    /// null Meters. Text that does not match gives value 0.
    /// </summary>
    private static SvgLength ParseSvgLength(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new SvgLength(0.0, null);
        }

        Match match = Regex.Match(
            text!.Trim(),
            @"^(?<value>[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)\s*(?<unit>[A-Za-z%]*)$",
            RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return new SvgLength(0.0, null);
        }

        double value = double.Parse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        string unit = match.Groups["unit"].Value.ToLowerInvariant();
        double? meters = unit switch
        {
            "px" or "" => value * 0.0254 / SvgPixelsPerInch,
            "in" => value * 0.0254,
            "cm" => value * 0.01,
            "mm" => value * 0.001,
            "q" => value * 0.00025,
            "pt" => value * 0.0254 / 72.0,
            "pc" => value * 0.0254 / 6.0,
            _ => null
        };

        return new SvgLength(value, meters);
    }

    /// <summary>
    /// SVG geometry lies in the z = 0 plane.
    /// </summary>
    private static XYZ ToXyz(SvgPoint point)
    {
        return new XYZ(point.X, point.Y, 0.0);
    }

    private static IwVector3d ToIwVector(SvgPoint point)
    {
        return new IwVector3d(point.X, point.Y, 0.0);
    }
}
