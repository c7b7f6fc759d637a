/*
 * Records which entities are placed on a presentation layer. SetReferences stores the name, the
 * description and the raw ids; a null list becomes empty and -1 means no layer. ResolveReferences
 * then swaps those ids for entities from the map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Represents a PRESENTATION_LAYER_ASSIGNMENT entity
/// </summary>
internal class PresentationLayerAssignment : StepEntity
{
    internal string Description { get; set; } = "";
    internal StepEntity? AssignedLayer { get; set; }
    internal List<StepEntity> AssignedItems { get; set; } = new();
    private List<long> _assignedItemRefs = new();
    private int _assignedLayerRef = -1;

    internal PresentationLayerAssignment(long id) : base(id, "PRESENTATION_LAYER_ASSIGNMENT")
    {
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Builds a fresh list on each call, keeping id order and duplicates and dropping ids that
        // are absent from the map; any entity type is accepted.
        AssignedItems = _assignedItemRefs
            .Where(id => entityMap.ContainsKey(id))
            .Select(id => entityMap[id])
            .ToList();

        // A layer id that misses keeps the previous layer.
        if (_assignedLayerRef != -1 && entityMap.ContainsKey(_assignedLayerRef))
        {
            AssignedLayer = entityMap[_assignedLayerRef];
        }
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' PRESENTATION_LAYER_ASSIGNMENT '{Name}' with {AssignedItems.Count} items";
    }

    internal void SetReferences(string name, string description, List<long> assignedItemRefs, int assignedLayerRef)
    {
        Name = name;
        Description = description;
        _assignedItemRefs = assignedItemRefs ?? new List<long>();
        _assignedLayerRef = assignedLayerRef;
    }
}
