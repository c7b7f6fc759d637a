/*
 * Holds a DRAUGHTING_MODEL's items and representation context. SetReferences stores them as ids,
 * and ResolveReferences turns them into entities using the shared entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class DraughtingModel(long id) : StepEntity(id, "DRAUGHTING_MODEL")
{
    // Resolved references
    internal List<StepEntity> Items { get; set; } = new List<StepEntity>();
    internal StepEntity RepresentationContext { get; set; } = null!;

    // Temporary storage during parsing
    private List<long> _itemIds = new List<long>();
    private int _representationContextId;

    internal void SetReferences(List<long> itemIds, int representationContextId)
    {
        _itemIds = itemIds;
        _representationContextId = representationContextId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Cleared so that a repeated resolution rebuilds the list. Any entity type is accepted,
        // and ids absent from the map are dropped, so Items.Count can be smaller than the number
        // of ids.
        Items.Clear();
        
        foreach (long itemId in _itemIds)
        {
            if (entityMap.TryGetValue(itemId, out StepEntity? item))
            {
                Items.Add(item);
            }
        }

        // If the context id is absent, RepresentationContext keeps its previous value, which is
        // null unless it was set before.
        if (entityMap.TryGetValue(_representationContextId, out StepEntity? repContext))
        {
            RepresentationContext = repContext;
        }
    }

    internal override string ToDisplayString()
    {
        return $"DRAUGHTING_MODEL '{Id}' '{Name}' with {Items.Count} items";
    }
}
