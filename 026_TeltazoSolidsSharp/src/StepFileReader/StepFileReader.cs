namespace Teltazo.SolidsSharp.StepFileReader
{
    #region STEP Surface Types

    /// <summary>
    /// Represents a STEP RATIONAL_B_SPLINE_SURFACE_WITH_KNOTS entity.
    /// Extends a B-spline surface with knots by a net of weights.
    /// </summary>
    class RationalBSplineSurfaceWithKnots : BSplineSurfaceWithKnots
    {
        /// <summary>
        /// This copies the jagged weight net into a rectangular array indexed [row, column] in the
        /// same order as it was read.
        /// </summary>
        internal double[,]      GetIwWeights()
        {
            // Weights[0] sets the column count for every row, so rows are expected to have equal
            // length. An empty Weights list throws here.
            int numRows = Weights.Count;
            int numCols = Weights[0].Count;
            double[,] iwWeights = new double[numRows, numCols];
            for (int i = 0; i < numRows; i++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    iwWeights[i, j] = Weights[i][j];
                }
            }
            return iwWeights;
        }
        internal List<List<double>> Weights { get; set; } = [];

        internal RationalBSplineSurfaceWithKnots(long id) : base(id) 
        {
            EntityType = "RATIONAL_B_SPLINE_SURFACE_WITH_KNOTS";
        }

        internal override string ToDisplayString()
        {
            // This counts the weights in every row instead of multiplying rows by columns, so
            // ragged rows are still reported correctly.
            int totalWeights = Weights.Sum(row => row.Count);
            var result = $"RATIONAL_B_SPLINE_SURFACE_WITH_KNOTS '{Id}' '{Name}' degrees ({UDegree}, {VDegree}) with {UKnots.Count}x{VKnots.Count} knots ({totalWeights} weights)";
            return result;
        }
    }

    /// <summary>
    /// Represents a STEP BEZIER_SURFACE entity.
    /// Unlike rational surfaces, uses implicit uniform knot vectors and no weights.
    /// </summary>
    class BezierSurface : BoundedSurface
    {
        internal int UDegree { get; set; }
        internal int VDegree { get; set; }
        internal List<List<CartesianPoint>> ControlPointsNet { get; set; } = [];
        internal bool UClosed { get; set; }
        internal bool VClosed { get; set; }
        internal bool SelfIntersect { get; set; }

        private List<List<long>> _controlPointIds = [];

        internal BezierSurface(long id) : base(id, "BEZIER_SURFACE") { }

        internal void SetReferences(List<List<long>> controlPointIds)
        {
            _controlPointIds = controlPointIds;
        }

        /// <summary>
        /// Ids with no entry in the map, or that point to a non-point entity, are skipped. A row
        /// can therefore come out shorter than it was in the file, but the row itself is still
        /// added so the grid keeps its row count.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            ControlPointsNet.Clear();

            foreach (var row in _controlPointIds)
            {
                var pointRow = new List<CartesianPoint>();
                foreach (var id in row)
                {
                    if (entityMap.TryGetValue(id, out var entity))
                    {
                        if (entity is CartesianPoint point)
                            pointRow.Add(point);
                    }
                }
                ControlPointsNet.Add(pointRow);
            }
        }

        internal override string ToDisplayString()
        {
            // The column count comes from the first row only, and an empty net is shown as 0x0.
            var cpCount = ControlPointsNet.FirstOrDefault()?.Count ?? 0;
            return $"BEZIER_SURFACE '{Id}' '{Name}' degrees ({UDegree}, {VDegree}) with {ControlPointsNet.Count}x{cpCount} control points";
        }
    }
    /// <summary>
    /// Represents a STEP UNIFORM_SURFACE entity.
    /// Like a Bezier surface but with uniform knot spacing (multiplicities not all=deg+1,
    /// i.e. equally-spaced interior knots). Represents a classical B-spline surface.
    /// </summary>
    class UniformSurface : BSplineSurface
    {
        internal UniformSurface(long id) : base(id, "UNIFORM_SURFACE") { }

        internal override string ToDisplayString()
        {
            var cpCount = ControlPointsNet.FirstOrDefault()?.Count ?? 0;
            return $"UNIFORM_SURFACE '{Id}' '{Name}' degrees ({UDegree}, {VDegree}) with {ControlPointsNet.Count}x{cpCount} control points";
        }
    }
    /// <summary>
    /// Represents a STEP QUASI_UNIFORM_SURFACE entity.
    /// Like a Bezier surface but with quasi-uniform knot spacing (multiplicities differ by
    /// at most 1). Represents a NURBS surface without weights.
    /// </summary>
    class QuasiUniformSurface : BSplineSurface
    {
        internal QuasiUniformSurface(long id) : base(id, "QUASI_UNIFORM_SURFACE") { }

        internal override string ToDisplayString()
        {
            var cpCount = ControlPointsNet.FirstOrDefault()?.Count ?? 0;
            return $"QUASI_UNIFORM_SURFACE '{Id}' '{Name}' degrees ({UDegree}, {VDegree}) with {ControlPointsNet.Count}x{cpCount} control points";
        }
    }
    /// <summary>
    /// Represents a STEP OFFSET_SURFACE entity.
    /// The surface is offset from another surface by a signed distance.
    /// No geometric representation is produced; kept so the model is complete.
    /// </summary>
    class OffsetSurface : Surface
    {
        internal StepEntity BasisSurface { get; set; }

        internal double Distance { get; set; }

        internal bool SelfIntersect { get; set; }

        private int _basisSurfaceId;

        internal OffsetSurface(long id) : base(id, "OFFSET_SURFACE") { }

        internal void SetReferences(int basisSurfaceId)
        {
            _basisSurfaceId = basisSurfaceId;
        }

        /// <summary>
        /// BasisSurface stays null when the id is missing or is not a Surface, and the display
        /// string then falls back to the raw id.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_basisSurfaceId, out var entity))
            {
                if (entity is Surface surface)
                    BasisSurface = surface;
            }
        }

        internal override string ToDisplayString()
        {
            return $"OFFSET_SURFACE '{Id}' '{Name}' distance {Distance:F3} from {BasisSurface?.EntityType ?? $"Surface#{_basisSurfaceId}"}";
        }
    }

    /// <summary>
    /// Represents a STEP RECTANGULAR_TRIMMED_SURFACE entity.
    /// A sub-rectangle of a basis surface's parameter domain, expressed in parameter
    /// values (no boundary curves).
    /// </summary>
    class RectangularTrimmedSurface : BoundedSurface
    {
        internal Surface BasisSurface { get; set; }

        internal double U1 { get; set; }
        internal double U2 { get; set; }
        internal double V1 { get; set; }
        internal double V2 { get; set; }

        internal bool Usense { get; set; } = true;
        internal bool Vsense { get; set; } = true;

        private int _basisSurfaceId;

        internal RectangularTrimmedSurface(long id) : base(id, "RECTANGULAR_TRIMMED_SURFACE") { }

        internal void SetReferences(int basisSurfaceId)
        {
            _basisSurfaceId = basisSurfaceId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_basisSurfaceId, out var entity))
            {
                if (entity is Surface surface)
                    BasisSurface = surface;
            }
        }

        internal override string ToDisplayString()
        {
            return $"RECTANGULAR_TRIMMED_SURFACE '{Id}' '{Name}' on {BasisSurface?.EntityType ?? $"Surface#{_basisSurfaceId}"}";
        }
    }

    /// <summary>
    /// Represents a STEP CURVE_BOUNDED_SURFACE entity.
    /// A surface trimmed by curve boundaries (the boundary loops).
    /// </summary>
    class CurveBoundedSurface : BoundedSurface
    {
        internal Surface BasisSurface { get; set; }

        internal List<Curve> Boundaries { get; set; } = [];

        internal bool ImplicitOuter { get; set; }

        private int _basisSurfaceId;
        private List<long> _boundaryIds = [];

        internal CurveBoundedSurface(long id) : base(id, "CURVE_BOUNDED_SURFACE") { }

        internal void SetReferences(int basisSurfaceId, List<long> boundaryIds)
        {
            _basisSurfaceId = basisSurfaceId;
            _boundaryIds = boundaryIds;
        }

        /// <summary>
        /// The basis surface and the boundaries are resolved independently, so a missing basis does
        /// not stop the boundary curves from being collected.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_basisSurfaceId, out var entity))
            {
                if (entity is Surface surface)
                    BasisSurface = surface;
            }

            // Clearing first makes a repeated resolve rebuild the list instead of appending
            // duplicates.
            Boundaries.Clear();
            foreach (var b in _boundaryIds)
            {
                if (entityMap.TryGetValue(b, out var curveEntity))
                {
                    if (curveEntity is Curve boundaryCurve)
                        Boundaries.Add(boundaryCurve);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"CURVE_BOUNDED_SURFACE '{Id}' '{Name}' with {Boundaries.Count} boundary curves on {BasisSurface?.EntityType ?? $"Surface#{_basisSurfaceId}"}";
        }
    }
    /// <summary>
    /// Represents a STEP RULED_SURFACE entity.
    /// A surface swept out by straight lines between corresponding points of two
    /// bounding curves. No geometric representation is produced; kept so the model
    /// is complete.
    /// </summary>
    class RuledSurface : Surface
    {
        internal List<Curve> Curves { get; set; } = [];

        private List<long> _curveIds = [];

        internal RuledSurface(long id) : base(id, "RULED_SURFACE") { }

        internal void SetReferences(List<long> curveIds)
        {
            _curveIds = curveIds;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Clearing first makes repeated resolution rebuild the list instead of appending to
            // it.
            Curves.Clear();
            foreach (var c in _curveIds)
            {
                if (entityMap.TryGetValue(c, out var entity))
                {
                    if (entity is Curve curve)
                        Curves.Add(curve);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"RULED_SURFACE '{Id}' '{Name}' ruled between {Curves.Count} curves";
        }
    }

    /// <summary>
    /// Represents a STEP SURFACE_PATCH entity.
    /// A rectangular patch of a parent surface within a RECTANGULAR_COMPOSITE_SURFACE.
    /// No geometric representation is produced; kept so the model is complete.
    /// </summary>
    class SurfacePatch : BoundedSurface
    {
        internal Surface ParentSurface { get; set; }

        internal double UTransition { get; set; }
        internal double VTransition { get; set; }

        internal bool USense { get; set; } = true;
        internal bool VSense { get; set; } = true;

        private int _parentSurfaceId;

        internal SurfacePatch(long id) : base(id, "SURFACE_PATCH") { }

        internal void SetReferences(int parentSurfaceId)
        {
            _parentSurfaceId = parentSurfaceId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_parentSurfaceId, out var entity))
            {
                if (entity is Surface surface)
                    ParentSurface = surface;
            }
        }

        internal override string ToDisplayString()
        {
            return $"SURFACE_PATCH '{Id}' '{Name}' on {ParentSurface?.EntityType ?? $"Surface#{_parentSurfaceId}"}";
        }
    }

    /// <summary>
    /// Represents a STEP RECTANGULAR_COMPOSITE_SURFACE entity.
    /// A single surface built from patches (no gaps or overlaps between them).
    /// No geometric representation is produced; kept so the model is complete.
    /// </summary>
    class RectangularCompositeSurface : BoundedSurface
    {
        internal List<List<SurfacePatch>> Patches { get; set; } = [];

        private List<List<long>> _patchIds = [];

        internal RectangularCompositeSurface(long id) : base(id, "RECTANGULAR_COMPOSITE_SURFACE") { }

        internal void SetReferences(List<List<long>> patchIds)
        {
            _patchIds = patchIds;
        }

        /// <summary>
        /// Entries that are missing or are not SURFACE_PATCH are dropped from their row, while
        /// empty rows are kept so the patch grid keeps its row count.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            Patches.Clear();

            foreach (var row in _patchIds)
            {
                var patchRow = new List<SurfacePatch>();
                foreach (var id in row)
                {
                    if (entityMap.TryGetValue(id, out var entity))
                    {
                        if (entity is SurfacePatch patch)
                            patchRow.Add(patch);
                    }
                }
                Patches.Add(patchRow);
            }
        }

        internal override string ToDisplayString()
        {
            var patchCount = Patches.FirstOrDefault()?.Count ?? 0;
            return $"RECTANGULAR_COMPOSITE_SURFACE '{Id}' '{Name}' with {Patches.Count}x{patchCount} patches";
        }
    }

    #endregion
    #region STEP Topology Types

    internal abstract class TopologicalRepresentationItem : StepEntity
    {
        protected TopologicalRepresentationItem(long id, string entityType) : base(id, entityType)
        {
        }
    }

    internal class Vertex : TopologicalRepresentationItem
    {
        internal CartesianPoint VertexGeometry { get; set; }

        internal Vertex(long id) : base(id, "VERTEX_POINT") { }

        internal void SetReferences(int vertexGeometryId)
        {
            _vertexGeometryId = vertexGeometryId;
        }

        /// <summary>
        /// VertexGeometry stays null unless the id maps to a CARTESIAN_POINT, and
        /// CreateTrimmedIwCurve rejects an edge with such a vertex.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_vertexGeometryId, out var entity))
            {
                if (entity is CartesianPoint point)
                    VertexGeometry = point;
            }
        }

        internal override string ToDisplayString()
        {
            return $"VERTEX_POINT '{Id}' '{Name}' at {VertexGeometry?.ToDisplayString() ?? $"Point#{_vertexGeometryId}"}";
        }

        private int _vertexGeometryId;
    }
    internal class EdgeCurve : TopologicalRepresentationItem
    {
        internal Vertex EdgeStart { get; set; }
        internal Vertex EdgeEnd { get; set; }
        internal StepEntity EdgeGeometry { get; set; }

        /// <summary>
        /// Creates a curve trimmed to the edge's start and end vertices — the
        /// geometric core of an EDGE_CURVE, independent of any parent surface.
        /// Each vertex is projected onto the curve (with endpoint fallbacks for
        /// non-periodic curves), edges opposite the curve direction are
        /// reversed, and closed B-spline rings are split at the start vertex.
        /// Throws when the edge geometry can't be created.
        /// </summary>
        public Teltazo.SolidsSharp.Curve.IwCurve CreateTrimmedIwCurve(
            double tolerance, string angleUnits, Action<string>? importWarning = null)
        {
            // Both endpoint vertices need resolved point geometry, because every branch below,
            // including the line fallback, uses the two vertex positions.
            if (EdgeStart?.VertexGeometry == null || EdgeEnd?.VertexGeometry == null)
                throw new InvalidOperationException(
                    $"EDGE_CURVE #{Id} has an unresolved endpoint vertex.");

            var edgeStart = EdgeStart.VertexGeometry.ToIwVector3d();
            var edgeEnd = EdgeEnd.VertexGeometry.ToIwVector3d();
            // ISO 10303-42: a CARTESIAN_POINT in the edge_geometry position is
            // legal and means straight line between the two vertices (some
            // writers, e.g. SOLIDWORKS, do this instead of writing a LINE).
            if (EdgeGeometry is CartesianPoint) {
                // This line runs from start to end on purpose, so SameSense is not applied to it,
                // and the method returns before any trimming.
                Teltazo.SolidsSharp.Curve.IwCurve.CreateLineSegment(3, true, edgeStart, edgeEnd, out var segCurve);
                importWarning?.Invoke($"STEP recovery: EDGE_CURVE #{Id} references CARTESIAN_POINT #{((CartesianPoint)EdgeGeometry).Id} as edge geometry; created a line between VERTEX_POINT #{EdgeStart.Id} and #{EdgeEnd.Id}.");
                return segCurve;
            }

            // This is checked after the CARTESIAN_POINT case because that case needs no curve. Any
            // other entity that could not be resolved leaves this reference null.
            if (EdgeGeometry == null)
                throw new InvalidOperationException(
                    $"EDGE_CURVE #{Id} has an unresolved edge geometry reference.");

            // Surface-bound definitions need the vertex points and the sense to choose or orient
            // their 3D curve. Plain curves build themselves.
            var curve = (EdgeGeometry is SurfaceCurve || EdgeGeometry is SeamCurve ||
                         EdgeGeometry is Pcurve)
                ? StepSurfaceCurveConverter.Create(
                    EdgeGeometry, tolerance, angleUnits, edgeStart, edgeEnd, SameSense)
                : EdgeGeometry.CreateIwCurve();
            // A null curve is treated as a failure of the whole edge instead of being returned, so
            // callers never receive an untrimmed null.
            if (curve == null)
                throw new InvalidOperationException(
                    $"EDGE_CURVE #{Id} could not create a curve from {EdgeGeometry.EntityType} #{EdgeGeometry.Id}.");

            if (!curve.IsPeriodic())
            {
                // Trim the curve to span between the vertex points. Each
                // projected parameter is compared with the natural-interval
                // endpoints, and whichever lands closest to the vertex is used.
                curve.DropOrClosestPoint(edgeStart, tolerance, out var startPar, out _);
                // A projection near the end of an open curve can stop short of it. Using the
                // endpoint when it is at least as close keeps the edge from being shortened.
                startPar = IncludeEndpointMinimum(curve, edgeStart, startPar);

                curve.DropOrClosestPoint(edgeEnd, tolerance, out var endPar, out _);
                endPar = IncludeEndpointMinimum(curve, edgeEnd, endPar);

                // The extent is built from both values in whichever order they come, so a curve
                // that runs end-to-start still gives a valid min-max interval.
                var interval = new Core.IwExtent1d(startPar);
                interval.AddValue(endPar);

                // The 1e-12 floor keeps the full range when both vertices project to the same
                // parameter, as happens when a closed open-form curve has coincident vertices.
                if (interval.Length > 1e-12)
                    curve.Trim(ref interval);
                // else degenerate (e.g. a closed ring whose two vertices
                // coincide) - keep the full parametric range instead of
                // collapsing the edge to a single parameter value.
            }
            else
            {
                // Periodic curve (circle/ellipse).
                if (edgeStart.DistanceBetween(edgeEnd) < tolerance / 1000.0)
                {
                    // Ring edge: starts and ends at the same vertex. Split the
                    // closed loop at this point if its natural start is off it.
                    curve.EvaluatePoint(curve.NaturalInterval.Min, out Teltazo.SolidsSharp.Core.IwVector3d pt);
                    // The loop is re-based only when the natural start is more than the tolerance
                    // away from the vertex and the curve is a B-spline. Other periodic types keep
                    // their natural start.
                    if (pt.DistanceBetween(edgeStart) > tolerance &&
                        curve is Teltazo.SolidsSharp.Curve.IwBSplineCurve bsplineCurve)
                    {
                        bsplineCurve.CreateBySplitAndJoinClosed(bsplineCurve.ClosestPoint(edgeStart), out var splitCurve);
                        // The split produces a new curve, so the old one is disposed before it is
                        // replaced.
                        curve.Dispose();
                        curve = splitCurve;
                    }
                }
                else
                {
                    // Compare each vertex's distance from the natural seam
                    // point against the tolerance to decide whether a vertex
                    // lies on the seam, then trim accordingly. SameSense is
                    // honored by reversing the parameterization when false.
                    if (!SameSense)
                        curve.ReverseParameterization();
                    var interval = curve.NaturalInterval;

                    curve.EvaluatePoint(curve.NaturalInterval.Min, out Teltazo.SolidsSharp.Core.IwVector3d seamPt);
                    var distStart = seamPt.DistanceBetween(edgeStart);
                    // The seam is the point at the start of the natural interval, so each distance
                    // tells whether that vertex sits on the seam, where a projection could land on
                    // either end of the period.
                    var distEnd = seamPt.DistanceBetween(edgeEnd);

                    // The start vertex is on the seam and nearer to it than the end vertex, so the
                    // edge runs from the interval minimum up to the end vertex's parameter.
                    if (distStart < tolerance && distStart < distEnd)
                    {
                        curve.DropOrClosestPoint(edgeEnd, tolerance, out var edgeEndPar, out _);
                        interval = new Core.IwExtent1d(curve.NaturalInterval.Min);
                        interval.AddValue(edgeEndPar);
                        curve.Trim(ref interval);
                    }
                    else if (distEnd < tolerance)
                    {
                        curve.DropOrClosestPoint(edgeStart, tolerance, out var edgeStartPar, out _);
                        interval = new Core.IwExtent1d(curve.NaturalInterval.Max);
                        interval.AddValue(edgeStartPar);
                        curve.Trim(ref interval);
                    }
                    else
                    {
                        curve.DropOrClosestPoint(edgeStart, tolerance, out var edgeStartPar, out _);
                        curve.DropOrClosestPoint(edgeEnd, tolerance, out var edgeEndPar, out _);

                        // When neither vertex is on the seam, a start parameter below the end
                        // parameter means the arc lies within one period and a plain trim is
                        // enough.
                        if (edgeStartPar < edgeEndPar)
                        {
                            interval = new Core.IwExtent1d(edgeStartPar);
                            interval.AddValue(edgeEndPar);
                            curve.Trim(ref interval);
                        }
                        else if (curve is Teltazo.SolidsSharp.Curve.IwBSplineCurve bsplineCurve)
                        {
                            bsplineCurve.CreateBySplitAndJoinClosed(bsplineCurve.ClosestPoint(edgeStart), out var splitCurve);
                            // After the split the start vertex is at the new interval minimum, so
                            // only the upper bound needs to be moved to the end vertex.
                            splitCurve.DropOrClosestPoint(edgeEnd, tolerance, out var splitEndPar, out _);
                            interval = splitCurve.NaturalInterval;
                            interval.Max = splitEndPar;
                            splitCurve.Trim(ref interval);
                            // The original curve is replaced, so it is disposed before the
                            // reference is overwritten.
                            curve.Dispose();
                            curve = splitCurve;
                        }
                        else
                        {
                            interval = new Core.IwExtent1d(edgeStartPar);
                            interval.AddValue(edgeEndPar + curve.NaturalInterval.Length);
                            curve.Trim(ref interval);
                        }
                    }

                    // This undoes the reversal made before trimming, so the common reversal below
                    // is applied exactly once relative to the geometry's own direction.
                    if (!SameSense)
                        curve.ReverseParameterization();
                }
            }

            // Edge geometry runs opposite the EDGE_CURVE's start->end order:
            // reverse so an edge loop (which walks edges in start->end order)
            // traces a consistent ring.
            if (curve != null && !SameSense)
                curve.ReverseParameterization();

            return curve;
        }

        /// <summary>
        /// Picks the better parametric-projection candidate for a vertex on a
        /// curve: the projected parameter vs. each natural-interval endpoint -
        /// whichever lands closest to the vertex point.
        /// </summary>
        private static double IncludeEndpointMinimum(
            Teltazo.SolidsSharp.Curve.IwCurve curve,
            Teltazo.SolidsSharp.Core.IwVector3d point,
            double parameter)
        {
            // The result is always the projected parameter or one of the two natural-interval
            // ends, whichever point is nearest to the vertex.
            var interval = curve.NaturalInterval;
            curve.EvaluatePoint(parameter, out Teltazo.SolidsSharp.Core.IwVector3d params_pt);
            var dist = params_pt.DistanceBetween(point);

            curve.EvaluatePoint(interval.Min, out Teltazo.SolidsSharp.Core.IwVector3d minPt);
            curve.EvaluatePoint(interval.Max, out Teltazo.SolidsSharp.Core.IwVector3d maxPt);
            // The comparison uses <=, so a tie goes to the interval end. An endpoint at the same
            // distance as the projection replaces it, and Max is preferred over Min when both are
            // equally close.
            if (minPt.DistanceBetween(point) <= dist) {
                parameter = interval.Min;
                dist = minPt.DistanceBetween(point);
            }

            if (maxPt.DistanceBetween(point) <= dist)
                parameter = interval.Max;

            return parameter;
        }

        /// <summary>
        /// Before references are resolved, or when resolution fails, this still reports the id read
        /// from the file.
        /// </summary>
        internal long EdgeGeometryId => EdgeGeometry?.Id ?? _edgeGeometryId;
        /// <summary>
        /// This defaults to true, so an edge whose sense was never set is taken to run in the
        /// direction of its geometry.
        /// </summary>
        internal bool SameSense { get; set; } = true;

        internal EdgeCurve(long id) : base(id, "EDGE_CURVE") { }

        internal void SetReferences(int edgeStartId, int edgeEndId, int edgeGeometryId)
        {
            _edgeStartId = edgeStartId;
            _edgeEndId = edgeEndId;
            _edgeGeometryId = edgeGeometryId;
        }

        /// <summary>
        /// Each reference is resolved separately, so one that is missing leaves only that property
        /// null.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_edgeStartId, out var startEntity))
            {
                if (startEntity is Vertex startVertex)
                    EdgeStart = startVertex;
            }

            if (entityMap.TryGetValue(_edgeEndId, out var endEntity))
            {
                if (endEntity is Vertex endVertex)
                    EdgeEnd = endVertex;
            }

            // Prefer a Curve; also keep SURFACE_CURVE / SEAM_CURVE / PCURVE
            // definitions, which StepSurfaceCurveConverter handles, as well as
            // complex entities and CARTESIAN_POINTs. Anything else is left
            // unresolved.
            if (entityMap.TryGetValue(_edgeGeometryId, out var geomEntity))
            {
                if (geomEntity is Curve)
                {
                    EdgeGeometry = geomEntity;
                }
                else if (geomEntity is SurfaceCurve || geomEntity is SeamCurve || geomEntity is Pcurve)
                {
                    EdgeGeometry = geomEntity;
                }
                else if (geomEntity is ComplexEntity || geomEntity is CartesianPoint)
                {
                    EdgeGeometry = geomEntity;
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"EDGE_CURVE '{Id}' '{Name}' from {EdgeStart?.Name ?? $"Vertex#{_edgeStartId}"} to {EdgeEnd?.Name ?? $"Vertex#{_edgeEndId}"}";
        }

        private long _edgeStartId;
        private long _edgeEndId;
        private long _edgeGeometryId;
    }
    internal class EdgeLoop : Loop
    {
        internal List<OrientedEdge> EdgeList { get; set; } = [];

        internal EdgeLoop(long id) : base(id, "EDGE_LOOP") { }

        internal void SetReferences(List<long> edgeListIds)
        {
            _edgeListIds = edgeListIds;
        }

        /// <summary>
        /// The list is cleared before it is refilled, and ids that are not ORIENTED_EDGE are left
        /// out, so the loop can end up with fewer edges than the file lists.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            EdgeList.Clear();
            foreach (var edgeId in _edgeListIds)
            {
                if (entityMap.TryGetValue(edgeId, out var entity))
                {
                    if (entity is OrientedEdge edge)
                        EdgeList.Add(edge);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"EDGE_LOOP '{Id}' '{Name}' with {EdgeList.Count} oriented edges";
        }

        private List<long> _edgeListIds = [];
    }
    internal class OrientedEdge : TopologicalRepresentationItem
    {
        internal EdgeCurve EdgeElement { get; set; }
        /// <summary>
        /// Orientation is kept as read from the file and does not affect the curve built by
        /// EdgeCurve.CreateTrimmedIwCurve.
        /// </summary>
        internal bool Orientation { get; set; } = true; // true = same orientation as edge curve

        internal OrientedEdge(long id) : base(id, "ORIENTED_EDGE") { }

        internal void SetReferences(int edgeElementId)
        {
            _edgeElementId = edgeElementId;
        }

        /// <summary>
        /// EdgeElement stays null unless the id maps to an EDGE_CURVE.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_edgeElementId, out var entity))
            {
                if (entity is EdgeCurve edgeCurve)
                    EdgeElement = edgeCurve;
            }
        }

        internal override string ToDisplayString()
        {
            return $"ORIENTED_EDGE '{Id}' '{Name}' {(Orientation ? "forward" : "reversed")} on {EdgeElement?.Name ?? $"Edge#{_edgeElementId}"}";
        }

        private int _edgeElementId;
    }

    #endregion
}
