/*
 * Entity types for a STEP file reader, each resolved in two phases: SetReferences stores the raw
 * instance ids read for an entity, and ResolveReferences later turns them into object links using
 * a map from id to entity. SetReferences has to run before ResolveReferences, and resolution has
 * to run after every referenced entity is in the map, or the links stay empty. Most resolvers keep
 * an id only when it is found and has the expected type, silently skipping the rest, so a linked
 * list can be shorter than its id list. SurfaceCurve is the exception and keeps a null slot per
 * unresolved id. ToDisplayString gives a one-line summary at any point, before or after
 * resolution.
 */
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Carries only its id, type name and inherited Name, and holds no references, so resolution
    /// has nothing to do.
    /// </summary>
    internal class TangentTo : StepEntity
    {
        internal TangentTo(long id) : base(id, "TANGENT_TO") { }

          internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            // Unlike most labels here, the id comes first with a # prefix: id 42 named a renders
            // as #'42' TANGENT_TO 'a'.
            return $"#'{Id}' TANGENT_TO '{Name}'";
        }
    }

  /// <summary>
  /// Same shape as TangentTo: no stored ids, a no-op resolver and an id-first display string.
  /// </summary>
  internal class Mate : StepEntity
  {
    internal Mate(long id) : base(id, "MATE") { }

          internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

    internal override string ToDisplayString()
    {
      return $"#'{Id}' MATE '{Name}'";
    }
  }

    /// <summary>
    /// Links one 3D curve and a list of pcurves. The raw ids stay in private fields after
    /// resolution, so ResolveReferences can be run again against a map.
    /// </summary>
    internal class BoundedSurfaceCurve : StepEntity
    {
        /// <summary>
        /// Stored as int, and widened to long when used as the dictionary key.
        /// </summary>
        private int _curve3DId;
        /// <summary>
        /// Starts empty, so resolving before SetReferences adds nothing instead of failing on a
        /// null list.
        /// </summary>
        private List<long> _associatedGeometryIds = new();

        /// <summary>
        /// Stays null until a lookup finds a Curve. A later failed lookup does not clear an earlier
        /// match.
        /// </summary>
        internal Curve? Curve3D { get; set; }
        internal List<Pcurve> AssociatedGeometry { get; set; } = new();
        /// <summary>
        /// Nothing in this class reads or sets it, so it stays blank unless assigned from outside.
        /// </summary>
        internal string MasterRepresentation { get; set; } = "";

        internal BoundedSurfaceCurve(long id) : base(id, "BOUNDED_SURFACE_CURVE") { }

        /// <summary>
        /// Stores ids only and does no lookup. A null list becomes an empty one, and a non-null
        /// list is kept by reference, so later caller changes to it show up at the next resolve.
        /// </summary>
        internal void SetReferences(int curve3DId, List<long> associatedGeometryIds)
        {
            _curve3DId = curve3DId;
            _associatedGeometryIds = associatedGeometryIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // The type test drops an id whose entity is not a Curve, leaving Curve3D as it was.
            if (entityMap.TryGetValue(_curve3DId, out var curveEntity) && curveEntity is Curve curve)
            {
                Curve3D = curve;
            }

            // Clearing first keeps repeated resolution from appending a second copy of every
            // pcurve.
            AssociatedGeometry.Clear();
            foreach (var geomId in _associatedGeometryIds)
            {
                // Missing ids and non-Pcurve entities are skipped, and the survivors keep id order
                // with the gaps closed: ids [5, 6, 7] with 6 absent yield two pcurves.
                if (entityMap.TryGetValue(geomId, out var geomEntity) && geomEntity is Pcurve pcurve)
                {
                    AssociatedGeometry.Add(pcurve);
                }
            }
        }

        internal override string ToDisplayString()
        {
            // The count covers resolved pcurves only, so it reads 0 before ResolveReferences runs.
            return $"BOUNDED_SURFACE_CURVE '{Id}' '{Name}' with {AssociatedGeometry.Count} pcurves";
        }
    }

    /// <summary>
    /// Field for field the same as BoundedSurfaceCurve, differing only in its type name and label,
    /// so keep the two resolvers in step when changing either.
    /// </summary>
    internal class OuterBoundaryCurve : StepEntity
    {
        private int _curve3DId;
        private List<long> _associatedGeometryIds = new();

        internal Curve? Curve3D { get; set; }
        internal List<Pcurve> AssociatedGeometry { get; set; } = new();
        internal string MasterRepresentation { get; set; } = "";

        internal OuterBoundaryCurve(long id) : base(id, "OUTER_BOUNDARY_CURVE") { }

        internal void SetReferences(int curve3DId, List<long> associatedGeometryIds)
        {
            _curve3DId = curve3DId;
            _associatedGeometryIds = associatedGeometryIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // A non-Curve entity under this id is ignored, and any earlier Curve3D is kept.
            if (entityMap.TryGetValue(_curve3DId, out var curveEntity) && curveEntity is Curve curve)
            {
                Curve3D = curve;
            }

            // Cleared so a second resolve rebuilds the list rather than doubling it.
            AssociatedGeometry.Clear();
            foreach (var geomId in _associatedGeometryIds)
            {
                // Same skip rule as the class above: only found Pcurve entities are kept, in id
                // order.
                if (entityMap.TryGetValue(geomId, out var geomEntity) && geomEntity is Pcurve pcurve)
                {
                    AssociatedGeometry.Add(pcurve);
                }
            }
        }

        internal override string ToDisplayString()
        {
            // Reports only the resolved pcurve count, not the number of ids stored.
            return $"OUTER_BOUNDARY_CURVE '{Id}' '{Name}' with {AssociatedGeometry.Count} pcurves";
        }
    }

    /// <summary>
    /// Differs from the two classes above in two ways: Curve3D accepts any entity type, and the
    /// pcurve list keeps one slot per id.
    /// </summary>
    internal class SurfaceCurve : StepEntity
    {
        private int _curve3DId;
        private List<long> _associatedGeometryIds = new();

        /// <summary>
        /// Typed as StepEntity, so whatever entity the id names is kept with no type check.
        /// </summary>
        internal StepEntity? Curve3D { get; set; }
        /// <summary>
        /// Elements are nullable so that, after resolution, index i always matches the i-th stored
        /// id.
        /// </summary>
        internal List<Pcurve?> AssociatedGeometry { get; set; } = new();
        internal string MasterRepresentation { get; set; } = "";

        internal SurfaceCurve(long id) : base(id, "SURFACE_CURVE") { }

        /// <summary>
        /// Stores the list as given with no null fallback, so it must be non-null by the time
        /// ResolveReferences enumerates it.
        /// </summary>
        internal void SetReferences(int curve3DId, List<long> associatedGeometryIds)
        {
            _curve3DId = curve3DId;
            _associatedGeometryIds = associatedGeometryIds;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_curve3DId, out var curveEntity))
            {
                // Accepts the entity whatever its type, so readers of Curve3D must test the type
                // themselves.
                Curve3D = curveEntity;
            }

            AssociatedGeometry.Clear();
            foreach (var geomId in _associatedGeometryIds)
            {
                // The TryGetValue result is ignored. On a miss geomEntity is null, and the as cast
                // turns both misses and wrong types into null: ids [20, 21] with 21 absent give
                // [pcurve, null], Count 2.
                entityMap.TryGetValue(geomId, out var geomEntity);
                AssociatedGeometry.Add(geomEntity as Pcurve);
            }
        }

        internal override string ToDisplayString()
        {
            // The count includes null slots. MasterRepresentation is appended as is and is blank
            // by default.
            return $"SURFACE_CURVE '{Id}' '{Name}' with {AssociatedGeometry.Count} surface curves - {MasterRepresentation}";
        }
    }

    /// <summary>
    /// Holds its value as text with no references, so its resolver is empty.
    /// </summary>
    internal class ValueRepresentationItem : StepEntity
    {
        internal string ValueComponent { get; set; } = "";

        internal ValueRepresentationItem(long id) : base(id, "VALUE_REPRESENTATION_ITEM") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
        }

        internal override string ToDisplayString()
        {
            // The value is quoted verbatim, so an unset value shows as two quotes with nothing
            // between.
            return $"VALUE_REPRESENTATION_ITEM '{Id}' '{Name}' = '{ValueComponent}'";
        }
    }

    /// <summary>
    /// A Loop subtype tied to a single vertex. It overrides Loop's empty resolver to look that
    /// vertex up.
    /// </summary>
    internal class VertexLoop : Loop
    {
        private int _loopVertexId;

        /// <summary>
        /// Declared non-nullable but starts null through null!, and stays null if the id never
        /// resolves to a Vertex, so code reading it before resolution must allow for null.
        /// </summary>
        internal Vertex LoopVertex { get; set; } = null!;

        /// <summary>
        /// Reaches Loop's protected constructor so that its own type name is passed on instead of
        /// LOOP.
        /// </summary>
        internal VertexLoop(long id) : base(id, "VERTEX_LOOP") { }

        internal void SetReferences(int loopVertexId)
        {
            _loopVertexId = loopVertexId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Only a Vertex is accepted. Otherwise LoopVertex keeps its previous value, which is
            // null on a first resolve.
            if (entityMap.TryGetValue(_loopVertexId, out var vertexEntity) && vertexEntity is Vertex vertex)
            {
                LoopVertex = vertex;
            }
        }

        internal override string ToDisplayString()
        {
            // The ?. and ?? cover the unresolved case: with no vertex and stored id 8 the label
            // ends with at Vertex#8.
            return $"VERTEX_LOOP '{Id}' '{Name}' at {LoopVertex?.Name ?? $"Vertex#{_loopVertexId}"}";
        }
    }

    /// <summary>
    /// An ordered list of points. Unresolved or non-point ids are dropped, so a polygon can come
    /// out with fewer corners than ids listed.
    /// </summary>
    internal class PolyLoop : StepEntity
    {
        private List<long> _polygonIds = new();
        internal List<CartesianPoint> Polygon { get; set; } = new();

        internal PolyLoop(long id) : base(id, "POLY_LOOP") { }

        internal void SetReferences(List<long> polygonIds)
        {
            // A null list is replaced with an empty one, so resolution then yields an empty
            // polygon.
            _polygonIds = polygonIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Cleared first so each resolve rebuilds the polygon from the stored ids.
            Polygon.Clear();
            foreach (var pointId in _polygonIds)
            {
                // Ids [10, 11, 12] where 11 is not a CartesianPoint give two points, and the label
                // then says with 2 vertices.
                if (entityMap.TryGetValue(pointId, out var pointEntity) && pointEntity is CartesianPoint point)
                {
                    Polygon.Add(point);
                }
            }
        }

        internal override string ToDisplayString()
        {
            // The vertex count is the resolved point count, not the number of stored ids.
            return $"POLY_LOOP '{Id}' '{Name}' with {Polygon.Count} vertices";
        }
    }

    /// <summary>
    /// A base loop with no references of its own. The internal constructor fixes the type name to
    /// LOOP, while the protected one lets subclasses such as VertexLoop pass theirs.
    /// </summary>
    internal class Loop : TopologicalRepresentationItem
    {
        internal Loop(long id) : base(id, "LOOP") { }
        protected Loop(long id, string entityType) : base(id, entityType) { }

        /// <summary>
        /// Empty here. Subclasses that hold references override it, as VertexLoop does.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
        }

        internal override string ToDisplayString()
        {
            return $"LOOP '{Id}' '{Name}'";
        }
    }

    /// <summary>
    /// An ordered run of oriented edges resolved from ids, with the same skip-on-miss rule as
    /// PolyLoop.
    /// </summary>
    internal class Path : StepEntity
    {
        private List<long> _edgeListIds = new();
        internal List<OrientedEdge> EdgeList { get; set; } = new();

        internal Path(long id) : base(id, "PATH") { }

        internal void SetReferences(List<long> edgeListIds)
        {
            // Null becomes an empty list, so resolution yields an empty path.
            _edgeListIds = edgeListIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            EdgeList.Clear();
            foreach (var edgeId in _edgeListIds)
            {
                // Only OrientedEdge entities are kept. Other types and missing ids drop out
                // without error.
                if (entityMap.TryGetValue(edgeId, out var edgeEntity) && edgeEntity is OrientedEdge edge)
                {
                    EdgeList.Add(edge);
                }
            }
        }

        internal override string ToDisplayString()
        {
            // The count reflects edges actually resolved.
            return $"PATH '{Id}' '{Name}' with {EdgeList.Count} edges";
        }
    }

    /// <summary>
    /// Points at one parent EdgeCurve, and ParentEdge is null until resolution finds one.
    /// </summary>
    internal class Subedge : StepEntity
    {
        private int _parentEdgeId;

        internal EdgeCurve ParentEdge { get; set; } = null!;

        internal Subedge(long id) : base(id, "SUBEDGE") { }

        internal void SetReferences(int parentEdgeId)
        {
            _parentEdgeId = parentEdgeId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // A wrong type or a missing id leaves ParentEdge unchanged.
            if (entityMap.TryGetValue(_parentEdgeId, out var edgeEntity) && edgeEntity is EdgeCurve edge)
            {
                ParentEdge = edge;
            }
        }

        internal override string ToDisplayString()
        {
            // Uses the stored id rather than the resolved edge, so the label is the same before
            // and after resolution, and even when the edge was never found.
            return $"SUBEDGE '{Id}' '{Name}' of edge #{_parentEdgeId}";
        }
    }

    /// <summary>
    /// Mirrors Subedge, but for a parent Face.
    /// </summary>
    internal class Subface : StepEntity
    {
        private int _parentFaceId;

        internal Face ParentFace { get; set; } = null!;

        internal Subface(long id) : base(id, "SUBFACE") { }

        internal void SetReferences(int parentFaceId)
        {
            _parentFaceId = parentFaceId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Only a Face is accepted. Otherwise ParentFace keeps its previous value.
            if (entityMap.TryGetValue(_parentFaceId, out var faceEntity) && faceEntity is Face face)
            {
                ParentFace = face;
            }
        }

        internal override string ToDisplayString()
        {
            // Built from the stored id, so it does not depend on resolution having succeeded.
            return $"SUBFACE '{Id}' '{Name}' of face #{_parentFaceId}";
        }
    }

    /// <summary>
    /// Tied to a single Vertex. VertexShellExtent is null until resolution finds one.
    /// </summary>
    internal class VertexShell : StepEntity
    {
        private int _vertexShellExtentId;

        internal Vertex VertexShellExtent { get; set; } = null!;

        internal VertexShell(long id) : base(id, "VERTEX_SHELL") { }

        internal void SetReferences(int vertexShellExtentId)
        {
            _vertexShellExtentId = vertexShellExtentId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // A non-Vertex entity under this id is ignored.
            if (entityMap.TryGetValue(_vertexShellExtentId, out var vertexEntity) && vertexEntity is Vertex vertex)
            {
                VertexShellExtent = vertex;
            }
        }

        internal override string ToDisplayString()
        {
            // Shows the stored id, not the resolved vertex.
            return $"VERTEX_SHELL '{Id}' '{Name}' at vertex #{_vertexShellExtentId}";
        }
    }

    /// <summary>
    /// Groups loops. The type test is is Loop, so subclasses such as VertexLoop are accepted as
    /// well.
    /// </summary>
    internal class WireShell : StepEntity
    {
        private List<long> _wireShellExtentIds = new();
        internal List<Loop> WireShellExtent { get; set; } = new();

        internal WireShell(long id) : base(id, "WIRE_SHELL") { }

        internal void SetReferences(List<long> wireShellExtentIds)
        {
            _wireShellExtentIds = wireShellExtentIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Rebuilt on each resolve, so repeated calls do not duplicate entries.
            WireShellExtent.Clear();
            foreach (var loopId in _wireShellExtentIds)
            {
                // Missing ids and non-Loop entities are skipped, which can make the list shorter
                // than the ids.
                if (entityMap.TryGetValue(loopId, out var loopEntity) && loopEntity is Loop loop)
                {
                    WireShellExtent.Add(loop);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"WIRE_SHELL '{Id}' '{Name}' with {WireShellExtent.Count} loops";
        }
    }

    /// <summary>
    /// A set of EdgeCurve entities resolved by id, with non-matching ids skipped.
    /// </summary>
    internal class ConnectedEdgeSet : StepEntity
    {
        private List<long> _cesEdgesIds = new();
        internal List<EdgeCurve> CesEdges { get; set; } = new();

        internal ConnectedEdgeSet(long id) : base(id, "CONNECTED_EDGE_SET") { }

        internal void SetReferences(List<long> cesEdgesIds)
        {
            _cesEdgesIds = cesEdgesIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Cleared first so a second resolve does not double the set.
            CesEdges.Clear();
            foreach (var edgeId in _cesEdgesIds)
            {
                // Only EdgeCurve entities are kept. Duplicate ids in the input give duplicate
                // entries, since nothing filters them.
                if (entityMap.TryGetValue(edgeId, out var edgeEntity) && edgeEntity is EdgeCurve edge)
                {
                    CesEdges.Add(edge);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"CONNECTED_EDGE_SET '{Id}' '{Name}' with {CesEdges.Count} edges";
        }
    }

    /// <summary>
    /// Styles and Item are resolved with no type check, so any entity the ids name is accepted.
    /// </summary>
    internal class AnnotationOccurrence : StepEntity
    {
        private List<long> _styleIds = new();
        private int _itemId;

        internal List<StepEntity> Styles { get; set; } = new();
        internal StepEntity? Item { get; set; }

        internal AnnotationOccurrence(long id) : base(id, "ANNOTATION_OCCURRENCE") { }

        internal void SetReferences(List<long> styleIds, int itemId)
        {
            // Null style ids become an empty list. The item id is stored as a single int.
            _styleIds = styleIds ?? new List<long>();
            _itemId = itemId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            Styles.Clear();
            foreach (var styleId in _styleIds)
            {
                // A style id missing from the map is skipped, and found entities keep id order.
                if (entityMap.TryGetValue(styleId, out var styleEntity))
                {
                    Styles.Add(styleEntity);
                }
            }

            // If the item id is not found, Item keeps its previous value, which is null on a first
            // resolve.
            if (entityMap.TryGetValue(_itemId, out var itemEntity))
            {
                Item = itemEntity;
            }
        }

        internal override string ToDisplayString()
        {
            return $"ANNOTATION_OCCURRENCE '{Id}' '{Name}' with {Styles.Count} styles";
        }
    }

    /// <summary>
    /// Same fields and resolution as AnnotationOccurrence. Only its type name and label differ.
    /// </summary>
    internal class AnnotationCurveOccurrence : StepEntity
    {
        private List<long> _styleIds = new();
        private int _itemId;

        internal List<StepEntity> Styles { get; set; } = new();
        internal StepEntity? Item { get; set; }

        internal AnnotationCurveOccurrence(long id) : base(id, "ANNOTATION_CURVE_OCCURRENCE") { }

        internal void SetReferences(List<long> styleIds, int itemId)
        {
            _styleIds = styleIds ?? new List<long>();
            _itemId = itemId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Cleared first so repeated resolves rebuild rather than append.
            Styles.Clear();
            foreach (var styleId in _styleIds)
            {
                if (entityMap.TryGetValue(styleId, out var styleEntity))
                {
                    Styles.Add(styleEntity);
                }
            }

            // Any entity type is accepted for Item.
            if (entityMap.TryGetValue(_itemId, out var itemEntity))
            {
                Item = itemEntity;
            }
        }

        internal override string ToDisplayString()
        {
            // Unlike AnnotationOccurrence, the label leaves out the style count.
            return $"ANNOTATION_CURVE_OCCURRENCE '{Id}' '{Name}'";
        }
    }

    /// <summary>
    /// Adds a third untyped link, FillStyleTarget, to the AnnotationOccurrence pattern.
    /// </summary>
    internal class AnnotationFillAreaOccurrence : StepEntity
    {
        private List<long> _styleIds = new();
        private int _itemId;
        private int _fillStyleTargetId;

        internal List<StepEntity> Styles { get; set; } = new();
        internal StepEntity? Item { get; set; }
        internal StepEntity? FillStyleTarget { get; set; }

        internal AnnotationFillAreaOccurrence(long id) : base(id, "ANNOTATION_FILL_AREA_OCCURRENCE") { }

        /// <summary>
        /// All three references are stored together, with null style ids turned into an empty list.
        /// </summary>
        internal void SetReferences(List<long> styleIds, int itemId, int fillStyleTargetId)
        {
            _styleIds = styleIds ?? new List<long>();
            _itemId = itemId;
            _fillStyleTargetId = fillStyleTargetId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Styles are rebuilt in id order, skipping ids not in the map.
            Styles.Clear();
            foreach (var styleId in _styleIds)
            {
                if (entityMap.TryGetValue(styleId, out var styleEntity))
                {
                    Styles.Add(styleEntity);
                }
            }

            // The item and fill target are resolved independently, so either can stay null while
            // the other is set.
            if (entityMap.TryGetValue(_itemId, out var itemEntity))
            {
                Item = itemEntity;
            }

            if (entityMap.TryGetValue(_fillStyleTargetId, out var fillTargetEntity))
            {
                FillStyleTarget = fillTargetEntity;
            }
        }

        internal override string ToDisplayString()
        {
            // No counts or link details are shown, only id, type and name.
            return $"ANNOTATION_FILL_AREA_OCCURRENCE '{Id}' '{Name}'";
        }
    }

    /// <summary>
    /// DimensionCurve, LeaderCurve and ProjectionCurve share this code: an untyped element list
    /// resolved with skip-on-miss.
    /// </summary>
    internal class DimensionCurve : StepEntity
    {
        private List<long> _annotationCurveElementIds = new();
        internal List<StepEntity> AnnotationCurveElements { get; set; } = new();

        internal DimensionCurve(long id) : base(id, "DIMENSION_CURVE") { }

        internal void SetReferences(List<long> annotationCurveElementIds)
        {
            _annotationCurveElementIds = annotationCurveElementIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Cleared so the list always reflects the latest resolve.
            AnnotationCurveElements.Clear();
            foreach (var elementId in _annotationCurveElementIds)
            {
                // Any entity type is kept, and ids not in the map drop out.
                if (entityMap.TryGetValue(elementId, out var elementEntity))
                {
                    AnnotationCurveElements.Add(elementEntity);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"DIMENSION_CURVE '{Id}' '{Name}' with {AnnotationCurveElements.Count} elements";
        }
    }

    internal class LeaderCurve : StepEntity
    {
        private List<long> _annotationCurveElementIds = new();
        internal List<StepEntity> AnnotationCurveElements { get; set; } = new();

        internal LeaderCurve(long id) : base(id, "LEADER_CURVE") { }

        internal void SetReferences(List<long> annotationCurveElementIds)
        {
            _annotationCurveElementIds = annotationCurveElementIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Same rebuild as DimensionCurve: clear, then add every id found.
            AnnotationCurveElements.Clear();
            foreach (var elementId in _annotationCurveElementIds)
            {
                if (entityMap.TryGetValue(elementId, out var elementEntity))
                {
                    AnnotationCurveElements.Add(elementEntity);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"LEADER_CURVE '{Id}' '{Name}' with {AnnotationCurveElements.Count} elements";
        }
    }

    internal class ProjectionCurve : StepEntity
    {
        private List<long> _annotationCurveElementIds = new();
        internal List<StepEntity> AnnotationCurveElements { get; set; } = new();

        internal ProjectionCurve(long id) : base(id, "PROJECTION_CURVE") { }

        internal void SetReferences(List<long> annotationCurveElementIds)
        {
            _annotationCurveElementIds = annotationCurveElementIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Same rebuild again. Only the label differs among the three curve classes.
            AnnotationCurveElements.Clear();
            foreach (var elementId in _annotationCurveElementIds)
            {
                if (entityMap.TryGetValue(elementId, out var elementEntity))
                {
                    AnnotationCurveElements.Add(elementEntity);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"PROJECTION_CURVE '{Id}' '{Name}' with {AnnotationCurveElements.Count} elements";
        }
    }

    /// <summary>
    /// Two untyped links, to a shape and to a product definitional entity, plus free description
    /// text.
    /// </summary>
    internal class DatumFeature : StepEntity
    {
        private int _ofShapeId;
        private int _productDefinitionalId;

        internal StepEntity? OfShape { get; set; }
        internal StepEntity? ProductDefinitional { get; set; }
        internal string Description { get; set; } = "";

        internal DatumFeature(long id) : base(id, "DATUM_FEATURE") { }

        internal void SetReferences(int ofShapeId, int productDefinitionalId)
        {
            _ofShapeId = ofShapeId;
            _productDefinitionalId = productDefinitionalId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Each link is looked up independently, and a miss leaves that property as it was.
            if (entityMap.TryGetValue(_ofShapeId, out var shape))
            {
                OfShape = shape;
            }

            if (entityMap.TryGetValue(_productDefinitionalId, out var productDef))
            {
                ProductDefinitional = productDef;
            }
        }

        internal override string ToDisplayString()
        {
            // The description is appended as is and is blank by default.
            return $"DATUM_FEATURE '{Id}' '{Name}' - {Description}";
        }
    }

    /// <summary>
    /// PrecedenceRank is a plain value set directly, while only the datum itself is resolved by id.
    /// </summary>
    internal class DatumReference : StepEntity
    {
        private int _referencedDatumId;

        internal int PrecedenceRank { get; set; }
        internal StepEntity? ReferencedDatum { get; set; }

        internal DatumReference(long id) : base(id, "DATUM_REFERENCE") { }

        internal void SetReferences(int referencedDatumId)
        {
            _referencedDatumId = referencedDatumId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Any entity type is accepted as the referenced datum.
            if (entityMap.TryGetValue(_referencedDatumId, out var datum))
            {
                ReferencedDatum = datum;
            }
        }

        internal override string ToDisplayString()
        {
            // Leaves out Id and Name: rank 1 pointing to datum 30 renders DATUM_REFERENCE rank 1
            // to datum #30.
            return $"DATUM_REFERENCE rank {PrecedenceRank} to datum #{_referencedDatumId}";
        }
    }

    /// <summary>
    /// Links a magnitude and a toleranced shape aspect, both untyped, plus a description.
    /// </summary>
    internal class GeometricTolerance : StepEntity
    {
        private int _magnitudeId;
        private int _tolerancedShapeAspectId;

        internal StepEntity? Magnitude { get; set; }
        internal StepEntity? TolerancedShapeAspect { get; set; }
        internal string Description { get; set; } = "";

        internal GeometricTolerance(long id) : base(id, "GEOMETRIC_TOLERANCE") { }

        internal void SetReferences(int magnitudeId, int tolerancedShapeAspectId)
        {
            _magnitudeId = magnitudeId;
            _tolerancedShapeAspectId = tolerancedShapeAspectId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Each link is resolved on its own, so a missing magnitude does not stop the aspect
            // lookup.
            if (entityMap.TryGetValue(_magnitudeId, out var magnitude))
            {
                Magnitude = magnitude;
            }

            if (entityMap.TryGetValue(_tolerancedShapeAspectId, out var tolerancedAspect))
            {
                TolerancedShapeAspect = tolerancedAspect;
            }
        }

        internal override string ToDisplayString()
        {
            return $"#'{Id}' GEOMETRIC_TOLERANCE '{Name}' - {Description}";
        }
    }

    /// <summary>
    /// Adds a datum list to the GeometricTolerance fields but derives from StepEntity, not from
    /// GeometricTolerance, so a test for is GeometricTolerance does not match it.
    /// </summary>
    internal class GeometricToleranceWithDatumReference : StepEntity
    {
        private int _magnitudeId;
        private int _tolerancedShapeAspectId;
        private List<long> _datumSystemIds = new();

        internal StepEntity? Magnitude { get; set; }
        internal StepEntity? TolerancedShapeAspect { get; set; }
        internal string Description { get; set; } = "";
        internal List<StepEntity> DatumSystem { get; set; } = new();

        internal GeometricToleranceWithDatumReference(long id) : base(id, "GEOMETRIC_TOLERANCE_WITH_DATUM_REFERENCE") { }

        /// <summary>
        /// Null datum ids become an empty list. The scalar ids are stored as ints.
        /// </summary>
        internal void SetReferences(int magnitudeId, int tolerancedShapeAspectId, List<long> datumSystemIds)
        {
            _magnitudeId = magnitudeId;
            _tolerancedShapeAspectId = tolerancedShapeAspectId;
            _datumSystemIds = datumSystemIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_magnitudeId, out var magnitude))
            {
                Magnitude = magnitude;
            }

            if (entityMap.TryGetValue(_tolerancedShapeAspectId, out var tolerancedAspect))
            {
                TolerancedShapeAspect = tolerancedAspect;
            }

            // Cleared so repeated resolves rebuild the datum system rather than extend it.
            DatumSystem.Clear();
            foreach (var datumId in _datumSystemIds)
            {
                // Datums are accepted with no type check, in id order, skipping misses.
                if (entityMap.TryGetValue(datumId, out var datum))
                {
                    DatumSystem.Add(datum);
                }
            }
        }

        internal override string ToDisplayString()
        {
            // The datum count is the number resolved, not the number of ids stored.
            return $"#'{Id}' GEOMETRIC_TOLERANCE_WITH_DATUM_REFERENCE '{Name}' with {DatumSystem.Count} datum references";
        }
    }

    /// <summary>
    /// Lower and upper bounds are resolved independently, so if only one id resolves, the other
    /// stays null.
    /// </summary>
    internal class DimensionalTolerance : StepEntity
    {
        private int _lowerBoundId;
        private int _upperBoundId;

        internal StepEntity? LowerBound { get; set; }
        internal StepEntity? UpperBound { get; set; }
        internal string Description { get; set; } = "";

        internal DimensionalTolerance(long id) : base(id, "DIMENSIONAL_TOLERANCE") { }

        internal void SetReferences(int lowerBoundId, int upperBoundId)
        {
            _lowerBoundId = lowerBoundId;
            _upperBoundId = upperBoundId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // A missing lower bound leaves LowerBound as it was. The upper bound is still tried.
            if (entityMap.TryGetValue(_lowerBoundId, out var lowerBound))
            {
                LowerBound = lowerBound;
            }

            if (entityMap.TryGetValue(_upperBoundId, out var upperBound))
            {
                UpperBound = upperBound;
            }
        }

        internal override string ToDisplayString()
        {
            // Shows only the description, not the bounds.
            return $"#'{Id}' DIMENSIONAL_TOLERANCE '{Name}' - {Description}";
        }
    }
}
