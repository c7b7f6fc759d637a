/*
 * A generic REPRESENTATION: a list of item entities plus a context entity. SetReferences stores
 * them as ids, and ResolveReferences resolves them against the shared entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class Representation(long id) : StepEntity(id, "REPRESENTATION")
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
        // Cleared before each resolution. Any entity found is added in id order and missing ids
        // are dropped, so for ids [1, 2, 3] with 2 absent the display reads "with 2 items".
        Items.Clear();
        
        foreach (long itemId in _itemIds)
        {
            if (entityMap.TryGetValue(itemId, out StepEntity? item))
            {
                Items.Add(item);
            }
        }

        // A missing context id leaves RepresentationContext unchanged.
        if (entityMap.TryGetValue(_representationContextId, out StepEntity? repContext))
        {
            RepresentationContext = repContext;
        }
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' REPRESENTATION '{Name}' with {Items.Count} items";
    }
}
