/*
 * Covers representation and grouping entities that gather geometry by id. They are a wireframe
 * shape representation that only renames its ShapeRepresentation base, a presentation
 * representation with items and a context, a geometric set, and a shell-based surface model. The
 * last three store raw ids in SetReferences and rebuild their lists in ResolveReferences, skipping
 * ids that are not in the map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Represents a GEOMETRICALLY_BOUNDED_WIREFRAME_SHAPE_REPRESENTATION entity - complex type inheriting from ShapeRepresentation only
/// </summary>
internal class GeometricallyBoundedWireframeShapeRepresentation : ShapeRepresentation
{
    internal GeometricallyBoundedWireframeShapeRepresentation(long id) : base(id)
    {
        // Overwrites the type name set during base construction; all other behaviour comes from
        // ShapeRepresentation.
        EntityType = "GEOMETRICALLY_BOUNDED_WIREFRAME_SHAPE_REPRESENTATION";
    }
}

/// <summary>
/// Represents a MECHANICAL_DESIGN_GEOMETRIC_PRESENTATION_REPRESENTATION entity
/// </summary>
internal class MechanicalDesignGPR : StepEntity
{
    internal StepEntity? ContextOfItems { get; set; }
    /// <summary>
    /// Read-only alias that returns the same entity as ContextOfItems, so it is null until the
    /// context id resolves.
    /// </summary>
    internal StepEntity? RepresentationContext => ContextOfItems; // Alias for compatibility
    internal List<StepEntity> Items { get; set; } = new();
    private List<long> _itemRefs = new();
    /// <summary>
    /// -1 means no context, and ResolveReferences then skips the lookup.
    /// </summary>
    private int _contextRef = -1;

    internal MechanicalDesignGPR(long id) : base(id, "MECHANICAL_DESIGN_GEOMETRIC_PRESENTATION_REPRESENTATION")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        Items = _itemRefs
            .Where(id => entityMap.ContainsKey(id))
            .Select(id => entityMap[id])
            .ToList();

        if (_contextRef != -1 && entityMap.ContainsKey(_contextRef))
        {
            ContextOfItems = entityMap[_contextRef];
        }
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' MECHANICAL_DESIGN_GEOMETRIC_PRESENTATION_REPRESENTATION '{Name}' with {Items.Count} items";
    }

    internal void SetReferences(string name, List<long> itemRefs, int contextRef)
    {
        Name = name;
        _itemRefs = itemRefs ?? new List<long>();
        _contextRef = contextRef;
    }
}

/// <summary>
/// Represents a GEOMETRIC_SET entity
/// </summary>
internal class GeometricSet : StepEntity
{
    internal List<StepEntity> Elements { get; set; } = new();
    private List<long> _elementRefs = new();

    internal GeometricSet(long id) : base(id, "GEOMETRIC_SET")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        Elements = _elementRefs
            .Where(id => entityMap.ContainsKey(id))
            .Select(id => entityMap[id])
            .ToList();
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' GEOMETRIC_SET '{Name}' with {Elements.Count} elements";
    }

    /// <summary>
    /// A null list becomes empty, leaving a set with zero elements after resolving.
    /// </summary>
    internal void SetReferences(List<long> elementRefs)
    {
        _elementRefs = elementRefs ?? new List<long>();
    }
}

/// <summary>
/// Represents a SHELL_BASED_SURFACE_MODEL entity
/// </summary>
internal class ShellBasedSurfaceModel : StepEntity
{
    internal List<Shell> SbsmBoundary { get; set; } = new();
    private List<long> _boundaryRefs = new();

    internal ShellBasedSurfaceModel(long id) : base(id, "SHELL_BASED_SURFACE_MODEL")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Keeps only entries that are a Shell. The as operator yields null for any other type, the
        // null filter removes those entries, and Cast only changes the static type. So the ids of
        // a shell, a face and an unknown entity give a one-element list.
        SbsmBoundary = _boundaryRefs
            .Where(id => entityMap.ContainsKey(id))
            .Select(id => entityMap[id] as Shell)
            .Where(shell => shell != null)
            .Cast<Shell>()
            .ToList();
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' SHELL_BASED_SURFACE_MODEL '{Name}' with {SbsmBoundary.Count} shells";
    }

    internal void SetReferences(List<long> boundaryRefs)
    {
        _boundaryRefs = boundaryRefs ?? new List<long>();
    }
}
