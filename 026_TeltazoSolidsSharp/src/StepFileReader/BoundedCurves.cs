using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a Bezier Bounded Curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class BezierBoundedCurve : BezierCurve
    {
        /// <summary>
        /// Passed through BezierCurve, which ignores it, so EntityType stays BEZIER_CURVE.
        /// </summary>
        internal BezierBoundedCurve(long id) : base(id, "BEZIER_BOUNDED_CURVE")
        {
        }

        /// <summary>
        /// Both trim values default to 0.0 until the parser sets them.
        /// </summary>
        internal double Trim1Param { get; set; } = 0.0;
        internal double Trim2Param { get; set; } = 0.0;

        /// <summary>
        /// Returns a formatted string representation of this curve
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"BEZIER_BOUNDED_CURVE '{Id}' '{Name}' degree {Degree} with {ControlPoints.Count} control points";
        }
    }

    /// <summary>
    /// Represents a Trimmed Curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class TrimmedCurve : BoundedCurve
    {
        internal TrimmedCurve(long id) : base(id, "TRIMMED_CURVE") { }

        /// <summary>
        /// Stays null when the basis id does not resolve to a Curve.
        /// </summary>
        internal Curve? BasisCurve { get; set; }
        internal double Trim1Param { get; set; }
        internal double Trim2Param { get; set; }
        /// <summary>
        /// Used when the matching IsParam flag is false; stored as an id and never resolved here.
        /// </summary>
        internal int Trim1PointId { get; set; }
        internal int Trim2PointId { get; set; }
        /// <summary>
        /// True means the trim is read from the parameter value rather than the point id.
        /// </summary>
        internal bool Trim1IsParam { get; set; } = true;
        internal bool Trim2IsParam { get; set; } = true;
        internal bool SenseOfAgreement { get; set; } = true;
        internal string? MasterRepresentation { get; set; }

        private int _basisCurveId;

        internal void SetReferences(int basisCurveId)
        {
            _basisCurveId = basisCurveId;
        }

        /// <summary>
        /// Maps entity ID references to actual entity references
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Any Curve subtype is accepted; a failed lookup leaves any earlier BasisCurve in
            // place.
            if (entityMap.TryGetValue(_basisCurveId, out var entity) && entity is Curve curve)
                BasisCurve = curve;
        }

        /// <summary>
        /// Returns a formatted string representation for trimmed curve display
        /// </summary>
        internal override string ToDisplayString()
        {
            // Shows the raw id when the basis curve did not resolve.
            return $"TRIMMED_CURVE '{Id}' '{Name}' on {BasisCurve?.EntityType ?? $"Curve#{_basisCurveId}"}";
        }
    }

    /// <summary>
    /// Represents a Composite Curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class CompositeCurve : BoundedCurve
    {
        internal CompositeCurve(long id) : base(id, "COMPOSITE_CURVE") { }

        internal bool SelfIntersect { get; set; }
        /// <summary>
        /// Only resolved segments are kept, in the order of the segment ids.
        /// </summary>
        internal List<CompositeCurveSegment> Segments { get; set; } = new List<CompositeCurveSegment>();

        private List<long> _segmentIds = new List<long>();

        internal void SetReferences(List<long> segmentIds)
        {
            _segmentIds = segmentIds;
        }

        /// <summary>
        /// Maps entity ID references to actual entity references
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Clearing first means a repeated resolve rebuilds the list instead of appending to
            // it.
            Segments.Clear();
            foreach (var segmentId in _segmentIds)
            {
                // Ids that are missing or are not CompositeCurveSegment are skipped without error.
                if (entityMap.TryGetValue(segmentId, out var entity) && entity is CompositeCurveSegment segment)
                    Segments.Add(segment);
            }
        }

        /// <summary>
        /// Returns a formatted string representation for composite curve display
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"COMPOSITE_CURVE '{Id}' '{Name}' with {Segments.Count} segments";
        }
    }

    /// <summary>
    /// Represents a Composite Curve Segment entity from a STEP file.
    /// </summary>
    internal class CompositeCurveSegment : StepEntity
    {
        internal CompositeCurveSegment(long id) : base(id, "COMPOSITE_CURVE_SEGMENT") { }

        internal string? Transition { get; set; }
        /// <summary>
        /// Defaults to true, so a segment follows its parent curve's direction unless the parser
        /// says otherwise.
        /// </summary>
        internal bool SameSense { get; set; } = true;
        internal Curve? ParentCurve { get; set; }

        private int _parentCurveId;

        internal void SetReferences(int parentCurveId)
        {
            _parentCurveId = parentCurveId;
        }

        /// <summary>
        /// Maps entity ID references to actual entity references
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Unlike the list resolvers, this leaves ParentCurve unchanged on a failed lookup.
            if (entityMap.TryGetValue(_parentCurveId, out var entity) && entity is Curve curve)
                ParentCurve = curve;
        }

        /// <summary>
        /// Returns a formatted string representation for composite curve segment display
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"COMPOSITE_CURVE_SEGMENT '{Id}' '{Name}' transition: {Transition}";
        }
    }

    /// <summary>
    /// Represents an Offset Curve 3D entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class OffsetCurve3D : Curve
    {
        internal OffsetCurve3D(long id) : base(id, "OFFSET_CURVE_3D") { }

        internal Curve? BasisCurve { get; set; }
        internal double Distance { get; set; }
        internal bool SelfIntersect { get; set; }
        /// <summary>
        /// Stays null when the direction id does not resolve to a Direction.
        /// </summary>
        internal Direction? RefDirection { get; set; }

        private int _basisCurveId;
        private int _refDirectionId;

        internal void SetReferences(int basisCurveId, int refDirectionId)
        {
            _basisCurveId = basisCurveId;
            _refDirectionId = refDirectionId;
        }

        /// <summary>
        /// Maps entity ID references to actual entity references
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // The two lookups are independent; either reference may resolve without the other.
            if (entityMap.TryGetValue(_basisCurveId, out var entity) && entity is Curve curve)
                BasisCurve = curve;

            if (entityMap.TryGetValue(_refDirectionId, out var dirEntity) && dirEntity is Direction direction)
                RefDirection = direction;
        }

        /// <summary>
        /// Returns a formatted string representation for offset curve display
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"OFFSET_CURVE_3D '{Id}' '{Name}' distance {Distance:F3} from {BasisCurve?.EntityType ?? $"Curve#{_basisCurveId}"}";
        }
    }

    /// <summary>
    /// Represents an Offset Curve 2D entity from a STEP file.
    /// </summary>
    internal class OffsetCurve2D : Curve
    {
        internal OffsetCurve2D(long id) : base(id, "OFFSET_CURVE_2D") { }

        internal Curve? BasisCurve { get; set; }
        internal double Distance { get; set; }
        internal bool SelfIntersect { get; set; }

        private int _basisCurveId;

        internal void SetReferences(int basisCurveId)
        {
            _basisCurveId = basisCurveId;
        }

        /// <summary>
        /// Maps entity ID references to actual entity references
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Leaves BasisCurve null or unchanged when the id is absent or not a Curve.
            if (entityMap.TryGetValue(_basisCurveId, out var entity) && entity is Curve curve)
                BasisCurve = curve;
        }

        /// <summary>
        /// Returns a formatted string representation for offset curve display
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"OFFSET_CURVE_2D '{Id}' '{Name}' distance {Distance:F3} from {BasisCurve?.EntityType ?? $"Curve#{_basisCurveId}"}";
        }
    }

    /// <summary>
    /// Represents an Intersection Curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class IntersectionCurve : Curve
    {
        internal IntersectionCurve(long id) : base(id, "INTERSECTION_CURVE") { }

        internal string? MasterRepresentation { get; set; }
        internal List<Curve> Curve3D { get; set; } = new List<Curve>();
        internal List<Curve> AssociatedGeometry { get; set; } = new List<Curve>();

        private List<long> _curve3DIds = new List<long>();
        private List<long> _associatedGeometryIds = new List<long>();

        internal void SetReferences(List<long> curve3DIds, List<long> associatedGeometryIds)
        {
            _curve3DIds = curve3DIds;
            _associatedGeometryIds = associatedGeometryIds;
        }

        /// <summary>
        /// Maps entity ID references to actual entity references
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Each list is cleared and rebuilt on its own, so both stay in the order of their ids.
            Curve3D.Clear();
            foreach (var curveId in _curve3DIds)
            {
                if (entityMap.TryGetValue(curveId, out var entity) && entity is Curve curve)
                    Curve3D.Add(curve);
            }

            AssociatedGeometry.Clear();
            foreach (var geomId in _associatedGeometryIds)
            {
                // Only Curve entities are kept here, so associated geometry of any other type is
                // dropped.
                if (entityMap.TryGetValue(geomId, out var entity) && entity is Curve curve)
                    AssociatedGeometry.Add(curve);
            }
        }

        /// <summary>
        /// Returns a formatted string representation for intersection curve display
        /// </summary>
        internal override string ToDisplayString()
        {
            return $"INTERSECTION_CURVE '{Id}' '{Name}' with {Curve3D.Count} 3D curves and {AssociatedGeometry.Count} associated geometries";
        }
    }
}
