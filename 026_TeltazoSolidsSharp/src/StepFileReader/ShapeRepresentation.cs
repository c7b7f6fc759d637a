/*
 * Models STEP shape representation subtypes and tessellated geometry: coordinate lists, faces
 * built from point indices, and the sets, solids, shells, wires, edges and vertices that group
 * them. The representation subclasses only replace EntityType after the ShapeRepresentation
 * constructor runs. The tessellated classes follow two passes: SetReferences stores a coordinates
 * id and lists of item ids, then ResolveReferences looks them up in an id-to-entity map. A single
 * coordinates reference is taken only when it is a CoordinatesList. Item lists are cleared and
 * rebuilt on each resolution, and ids missing from the map are skipped.
 */
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a GEOMETRICALLY_BOUNDED_SURFACE_SHAPE_REPRESENTATION entity based on AP242
    /// </summary>
    internal class GeometricallyBoundedSurfaceShapeRepresentation : ShapeRepresentation
    {
        /// <summary>
        /// Sets EntityType after the base constructor, so it replaces any type name set there. All
        /// other behaviour comes from ShapeRepresentation.
        /// </summary>
        internal GeometricallyBoundedSurfaceShapeRepresentation(long id) : base(id)
        {
            EntityType = "GEOMETRICALLY_BOUNDED_SURFACE_SHAPE_REPRESENTATION";
        }
    }

    /// <summary>
    /// Represents a MANIFOLD_SURFACE_SHAPE_REPRESENTATION entity based on AP242
    /// </summary>
    internal class ManifoldSurfaceShapeRepresentation : ShapeRepresentation
    {
        internal ManifoldSurfaceShapeRepresentation(long id) : base(id)
        {
            EntityType = "MANIFOLD_SURFACE_SHAPE_REPRESENTATION";
        }
    }

    /// <summary>
    /// Represents a FACETED_BREP_SHAPE_REPRESENTATION entity based on AP242
    /// </summary>
    internal class FacetedBrepShapeRepresentation : ShapeRepresentation
    {
        internal FacetedBrepShapeRepresentation(long id) : base(id)
        {
            EntityType = "FACETED_BREP_SHAPE_REPRESENTATION";
        }
    }

    /// <summary>
    /// Represents a TESSELLATED_SHAPE_REPRESENTATION entity based on AP242
    /// </summary>
    internal class TessellatedShapeRepresentation : ShapeRepresentation
    {
        internal TessellatedShapeRepresentation(long id) : base(id)
        {
            EntityType = "TESSELLATED_SHAPE_REPRESENTATION";
        }

        internal override string ToDisplayString()
        {
            // Items is inherited from ShapeRepresentation, and its count is read each time this is
            // called.
            return $"#'{Id}' TESSELLATED_SHAPE_REPRESENTATION '{Name}' with {Items.Count} items";
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Delegates to the base resolution and adds no step of its own.
            base.ResolveReferences(entityMap);
        }
    }

    /// <summary>
    /// Represents a TESSELLATED_ITEM entity based on AP242
    /// </summary>
    internal class TessellatedItem : StepEntity
    {
        internal TessellatedItem(long id) : base(id, "TESSELLATED_ITEM") { }

        /// <summary>
        /// Stores no ids, so there is nothing to resolve.
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            return $"TESSELLATED_ITEM '{Id}' '{Name}'";
        }
    }

    /// <summary>
    /// Represents a COORDINATES_LIST entity based on AP242
    /// </summary>
    internal class CoordinatesList : StepEntity
    {
        /// <summary>
        /// List of coordinate points (each with 3 double values)
        /// </summary>
        internal List<List<double>> Points { get; set; } = new List<List<double>>();

        /// <summary>
        /// Points is filled directly through the property. Nothing here checks that each inner list
        /// holds three values.
        /// </summary>
        internal CoordinatesList(long id) : base(id, "COORDINATES_LIST") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap) { }

        internal override string ToDisplayString()
        {
            return $"COORDINATES_LIST '{Id}' '{Name}' with {Points.Count} points";
        }
    }

    /// <summary>
    /// Represents a TRIANGULATED_FACE entity based on AP242
    /// </summary>
    internal class TriangulatedFace : StepEntity
    {
        /// <summary>
        /// Stays 0 until SetReferences runs. Unlike the unit classes there is no positive-only
        /// guard, so an id of 0 is still looked up.
        /// </summary>
        private int _coordinatesId;

        /// <summary>
        /// Referenced coordinate points
        /// </summary>
        internal CoordinatesList? Coordinates { get; set; }

        /// <summary>
        /// List of point indices forming the triangles
        /// </summary>
        internal List<List<long>> Pnindex { get; set; } = new List<List<long>>();

        /// <summary>
        /// List of normal vector indices
        /// </summary>
        internal List<long> Normals { get; set; } = new List<long>();

        internal TriangulatedFace(long id) : base(id, "TRIANGULATED_FACE") { }

        internal void SetReferences(int coordinatesId)
        {
            _coordinatesId = coordinatesId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Only a CoordinatesList is accepted. A missing id or another type leaves Coordinates
            // as it was.
            if (entityMap.TryGetValue(_coordinatesId, out var entity) && entity is CoordinatesList coords)
            {
                Coordinates = coords;
            }
        }

        internal override string ToDisplayString()
        {
            // Counts the inner Pnindex lists and reports each one as a triangle; Normals is not
            // counted.
            return $"TRIANGULATED_FACE '{Id}' '{Name}' with {Pnindex.Count} triangles";
        }
    }

    /// <summary>
    /// Represents a COMPLEX_TRIANGULATED_FACE entity based on AP242
    /// </summary>
    internal class ComplexTriangulatedFace : StepEntity
    {
        /// <summary>
        /// Raw coordinates id, resolved the same way as in TriangulatedFace.
        /// </summary>
        private int _coordinatesId;

        /// <summary>
        /// Referenced coordinate points
        /// </summary>
        internal CoordinatesList? Coordinates { get; set; }

        /// <summary>
        /// List of point indices forming the triangles
        /// </summary>
        internal List<List<long>> Pnindex { get; set; } = new List<List<long>>();

        /// <summary>
        /// List of normal vector indices
        /// </summary>
        internal List<long> Normals { get; set; } = new List<long>();

        /// <summary>
        /// List of triangle strip indices
        /// </summary>
        internal List<long> TriangleStrips { get; set; } = new List<long>();

        /// <summary>
        /// List of triangle fan indices
        /// </summary>
        internal List<long> TriangleFans { get; set; } = new List<long>();

        internal ComplexTriangulatedFace(long id) : base(id, "COMPLEX_TRIANGULATED_FACE") { }

        internal void SetReferences(int coordinatesId)
        {
            _coordinatesId = coordinatesId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Only a CoordinatesList is accepted; otherwise Coordinates keeps its previous value.
            if (entityMap.TryGetValue(_coordinatesId, out var entity) && entity is CoordinatesList coords)
            {
                Coordinates = coords;
            }
        }

        internal override string ToDisplayString()
        {
            // Counts only Pnindex, so strips and fans are left out. A face whose Pnindex is empty
            // shows "with 0 triangles" even when TriangleStrips or TriangleFans hold entries.
            return $"COMPLEX_TRIANGULATED_FACE '{Id}' '{Name}' with {Pnindex.Count} triangles";
        }
    }

    /// <summary>
    /// Represents a TESSELLATED_SURFACE_SET entity based on AP242
    /// </summary>
    internal class TessellatedSurfaceSet : StepEntity
    {
        private int _coordinatesId;
        /// <summary>
        /// Raw face ids, kept so that ResolveReferences can rebuild Triangles from them.
        /// </summary>
        private List<long> _triangleIds = new List<long>();

        /// <summary>
        /// Referenced coordinate points
        /// </summary>
        internal CoordinatesList? Coordinates { get; set; }

        /// <summary>
        /// Referenced triangulated faces
        /// </summary>
        internal List<StepEntity> Triangles { get; set; } = new List<StepEntity>();

        internal TessellatedSurfaceSet(long id) : base(id, "TESSELLATED_SURFACE_SET") { }

        internal void SetReferences(int coordinatesId, List<long> triangleIds)
        {
            _coordinatesId = coordinatesId;
            // A null list becomes empty, so resolution can loop over it without a null check.
            _triangleIds = triangleIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_coordinatesId, out var entity) && entity is CoordinatesList coords)
            {
                Coordinates = coords;
            }

            // Clearing first keeps repeated resolution from duplicating entries. There is no type
            // filter, missing ids are dropped and duplicates are kept. For example, ids [3, 4, 3]
            // with #4 absent give Triangles [#3, #3].
            Triangles.Clear();
            foreach (var triangleId in _triangleIds)
            {
                if (entityMap.TryGetValue(triangleId, out var triangleEntity))
                {
                    Triangles.Add(triangleEntity);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"TESSELLATED_SURFACE_SET '{Id}' '{Name}' with {Triangles.Count} triangulated faces";
        }
    }

    /// <summary>
    /// Represents a COMPLEX_TRIANGULATED_SURFACE_SET entity based on AP242
    /// </summary>
    internal class ComplexTriangulatedSurfaceSet : StepEntity
    {
        private int _coordinatesId;
        /// <summary>
        /// Raw face ids for this set, rebuilt into Triangles during resolution.
        /// </summary>
        private List<long> _triangleIds = new List<long>();

        /// <summary>
        /// Referenced coordinate points
        /// </summary>
        internal CoordinatesList? Coordinates { get; set; }

        /// <summary>
        /// Referenced complex triangulated faces
        /// </summary>
        internal List<StepEntity> Triangles { get; set; } = new List<StepEntity>();

        internal ComplexTriangulatedSurfaceSet(long id) : base(id, "COMPLEX_TRIANGULATED_SURFACE_SET") { }

        internal void SetReferences(int coordinatesId, List<long> triangleIds)
        {
            _coordinatesId = coordinatesId;
            // A null list becomes empty, so resolution can loop over it without a null check.
            _triangleIds = triangleIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_coordinatesId, out var entity) && entity is CoordinatesList coords)
            {
                Coordinates = coords;
            }

            // Clears and rebuilds in the same way as TessellatedSurfaceSet. Any entity type is
            // accepted, so the list is not limited to complex faces.
            Triangles.Clear();
            foreach (var triangleId in _triangleIds)
            {
                if (entityMap.TryGetValue(triangleId, out var triangleEntity))
                {
                    Triangles.Add(triangleEntity);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"COMPLEX_TRIANGULATED_SURFACE_SET '{Id}' '{Name}' with {Triangles.Count} complex triangulated faces";
        }
    }

    /// <summary>
    /// Represents a TESSELLATED_SOLID entity based on AP242
    /// </summary>
    internal class TessellatedSolid : StepEntity
    {
        /// <summary>
        /// Raw ids of the items; a null list passed to SetReferences is stored as empty.
        /// </summary>
        private List<long> _itemIds = new List<long>();

        /// <summary>
        /// Referenced tessellated items
        /// </summary>
        internal List<StepEntity> Items { get; set; } = new List<StepEntity>();

        /// <summary>
        /// Whether the solid has geometry (boolean)
        /// </summary>
        internal bool HasGeometry { get; set; } = true;

        internal TessellatedSolid(long id) : base(id, "TESSELLATED_SOLID") { }

        internal void SetReferences(List<long> itemIds)
        {
            _itemIds = itemIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Rebuilds Items in the order of the ids, skipping ids not in the map. HasGeometry is
            // never touched here.
            Items.Clear();
            foreach (var itemId in _itemIds)
            {
                if (entityMap.TryGetValue(itemId, out var entity))
                {
                    Items.Add(entity);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"TESSELLATED_SOLID '{Id}' '{Name}' with {Items.Count} items";
        }
    }

    /// <summary>
    /// Represents a TESSELLATED_SHELL entity based on AP242
    /// </summary>
    internal class TessellatedShell : StepEntity
    {
        /// <summary>
        /// Raw ids of the shell items, kept until resolution.
        /// </summary>
        private List<long> _itemIds = new List<long>();

        /// <summary>
        /// Referenced tessellated items
        /// </summary>
        internal List<StepEntity> Items { get; set; } = new List<StepEntity>();

        /// <summary>
        /// Whether this is a topologically closed shell (boolean)
        /// </summary>
        internal bool TopologicallyClosedShell { get; set; } = true;

        internal TessellatedShell(long id) : base(id, "TESSELLATED_SHELL") { }

        internal void SetReferences(List<long> itemIds)
        {
            _itemIds = itemIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Same clear-and-rebuild pass as TessellatedSolid; TopologicallyClosedShell keeps its
            // default of true unless it is set elsewhere.
            Items.Clear();
            foreach (var itemId in _itemIds)
            {
                if (entityMap.TryGetValue(itemId, out var entity))
                {
                    Items.Add(entity);
                }
            }
        }

        internal override string ToDisplayString()
        {
            // Reports "closed" or "open" from TopologicallyClosedShell alone, not from the items.
            return $"TESSELLATED_SHELL '{Id}' '{Name}' ({(TopologicallyClosedShell ? "closed" : "open")}) with {Items.Count} items";
        }
    }

    /// <summary>
    /// Represents a TESSELLATED_FACE entity based on AP242
    /// </summary>
    internal class TessellatedFace : StepEntity
    {
        /// <summary>
        /// Raw coordinates id; 0 until SetReferences and still looked up when 0.
        /// </summary>
        private int _coordinatesId;

        /// <summary>
        /// Referenced coordinate points
        /// </summary>
        internal CoordinatesList? Coordinates { get; set; }

        /// <summary>
        /// List of polygon vertex indices
        /// </summary>
        internal List<List<long>> Pnindex { get; set; } = new List<List<long>>();

        /// <summary>
        /// List of normal vector indices (optional)
        /// </summary>
        internal List<long> Normals { get; set; } = new List<long>();

        internal TessellatedFace(long id) : base(id, "TESSELLATED_FACE") { }

        internal void SetReferences(int coordinatesId)
        {
            _coordinatesId = coordinatesId;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Only a CoordinatesList is accepted; otherwise Coordinates keeps its previous value.
            if (entityMap.TryGetValue(_coordinatesId, out var entity) && entity is CoordinatesList coords)
            {
                Coordinates = coords;
            }
        }

        internal override string ToDisplayString()
        {
            // Each inner Pnindex list counts as one polygon, whatever its length.
            return $"TESSELLATED_FACE '{Id}' '{Name}' with {Pnindex.Count} polygons";
        }
    }

    /// <summary>
    /// Represents a TRIANGULATED_SURFACE_SET entity based on AP242
    /// </summary>
    internal class TriangulatedSurfaceSet : TessellatedSurfaceSet
    {
        /// <summary>
        /// The base constructor sets "TESSELLATED_SURFACE_SET", and this line overwrites it.
        /// SetReferences and ResolveReferences are inherited unchanged.
        /// </summary>
        internal TriangulatedSurfaceSet(long id) : base(id)
        {
            EntityType = "TRIANGULATED_SURFACE_SET";
        }

        internal override string ToDisplayString()
        {
            // Reads the inherited Triangles list, so the count reflects the last resolution.
            return $"TRIANGULATED_SURFACE_SET '{Id}' '{Name}' with {Triangles.Count} faces";
        }
    }

    /// <summary>
    /// Represents a TESSELLATED_CURVE_SET entity based on AP242
    /// </summary>
    internal class TessellatedCurveSet : StepEntity
    {
        private int _coordinatesId;
        /// <summary>
        /// Raw curve ids, rebuilt into Curves during resolution.
        /// </summary>
        private List<long> _curveIds = new List<long>();

        /// <summary>
        /// Referenced coordinate points
        /// </summary>
        internal CoordinatesList? Coordinates { get; set; }

        /// <summary>
        /// Referenced curves
        /// </summary>
        internal List<StepEntity> Curves { get; set; } = new List<StepEntity>();

        internal TessellatedCurveSet(long id) : base(id, "TESSELLATED_CURVE_SET") { }

        internal void SetReferences(int coordinatesId, List<long> curveIds)
        {
            _coordinatesId = coordinatesId;
            _curveIds = curveIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_coordinatesId, out var entity) && entity is CoordinatesList coords)
            {
                Coordinates = coords;
            }

            // Clears first so repeated resolution does not duplicate entries. Curves takes any
            // entity type, and missing ids are skipped.
            Curves.Clear();
            foreach (var curveId in _curveIds)
            {
                if (entityMap.TryGetValue(curveId, out var curveEntity))
                {
                    Curves.Add(curveEntity);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"TESSELLATED_CURVE_SET '{Id}' '{Name}' with {Curves.Count} curves";
        }
    }

    /// <summary>
    /// Represents a TESSELLATED_WIRE entity based on AP242
    /// </summary>
    internal class TessellatedWire : StepEntity
    {
        /// <summary>
        /// Raw item ids; a null list passed to SetReferences is stored as empty.
        /// </summary>
        private List<long> _itemIds = new List<long>();

        /// <summary>
        /// Referenced tessellated items (edges or vertices)
        /// </summary>
        internal List<StepEntity> Items { get; set; } = new List<StepEntity>();

        internal TessellatedWire(long id) : base(id, "TESSELLATED_WIRE") { }

        internal void SetReferences(List<long> itemIds)
        {
            _itemIds = itemIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Any entity type is kept, so edges, vertices or anything else the ids map to all land
            // in Items.
            Items.Clear();
            foreach (var itemId in _itemIds)
            {
                if (entityMap.TryGetValue(itemId, out var entity))
                {
                    Items.Add(entity);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"TESSELLATED_WIRE '{Id}' '{Name}' with {Items.Count} items";
        }
    }

    /// <summary>
    /// Represents a TESSELLATED_VERTEX entity based on AP242
    /// </summary>
    internal class TessellatedVertex : StepEntity
    {
        /// <summary>
        /// Raw coordinates id, resolved only to a CoordinatesList.
        /// </summary>
        private int _coordinatesId;

        /// <summary>
        /// Referenced coordinate points
        /// </summary>
        internal CoordinatesList? Coordinates { get; set; }

        /// <summary>
        /// Index of the vertex coordinates
        /// </summary>
        internal long VertexIndex { get; set; }

        internal TessellatedVertex(long id) : base(id, "TESSELLATED_VERTEX") { }

        /// <summary>
        /// VertexIndex is stored at once and is not checked against the number of Points.
        /// </summary>
        internal void SetReferences(int coordinatesId, long vertexIndex)
        {
            _coordinatesId = coordinatesId;
            VertexIndex = vertexIndex;
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            if (entityMap.TryGetValue(_coordinatesId, out var entity) && entity is CoordinatesList coords)
            {
                Coordinates = coords;
            }
        }

        internal override string ToDisplayString()
        {
            return $"TESSELLATED_VERTEX '{Id}' '{Name}' index {VertexIndex}";
        }
    }

    /// <summary>
    /// Represents a TESSELLATED_EDGE entity based on AP242
    /// </summary>
    internal class TessellatedEdge : StepEntity
    {
        private List<long> _vertexIds = new List<long>();

        /// <summary>
        /// Referenced tessellated vertices
        /// </summary>
        internal List<TessellatedVertex> Vertices { get; set; } = new List<TessellatedVertex>();

        internal TessellatedEdge(long id) : base(id, "TESSELLATED_EDGE") { }

        internal void SetReferences(List<long> vertexIds)
        {
            _vertexIds = vertexIds ?? new List<long>();
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Unlike TessellatedWire, this keeps only TessellatedVertex entities. Ids that map to
            // other types are dropped in the same way as missing ids.
            Vertices.Clear();
            foreach (var vertexId in _vertexIds)
            {
                if (entityMap.TryGetValue(vertexId, out var entity) && entity is TessellatedVertex vertex)
                {
                    Vertices.Add(vertex);
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"TESSELLATED_EDGE '{Id}' '{Name}' with {Vertices.Count} vertices";
        }
    }

    /// <summary>
    /// Represents an EDGE_BASED_WIREFRAME_SHAPE_REPRESENTATION entity based on AP242
    /// </summary>
    internal class EdgeBasedWireframeShapeRepresentation : ShapeRepresentation
    {
        /// <summary>
        /// Only sets EntityType after the base constructor; everything else is inherited from
        /// ShapeRepresentation.
        /// </summary>
        internal EdgeBasedWireframeShapeRepresentation(long id) : base(id)
        {
            EntityType = "EDGE_BASED_WIREFRAME_SHAPE_REPRESENTATION";
        }
    }
}
