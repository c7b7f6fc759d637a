/*
 * Holds a SURFACE_TEXTURE_REPRESENTATION's items and its context. SetReferences stores the ids,
 * and ResolveReferences resolves them against the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class SurfaceTextureRepresentation(long id) : StepEntity(id, "SURFACE_TEXTURE_REPRESENTATION")
{
    // Resolved references
    internal List<StepEntity> Items { get; set; } = new List<StepEntity>();
    internal RepresentationContext ContextOfItems { get; set; } = null!;

    // Temporary storage during parsing
    private List<long> _itemIds = new List<long>();
    private int _contextOfItemsId;

    internal void SetReferences(List<long> itemIds, int contextOfItemsId)
    {
        // A null item list becomes empty, which gives zero items after resolution.
        _itemIds = itemIds ?? new List<long>();
        _contextOfItemsId = contextOfItemsId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Rebuilt on each resolution. Any entity found is added in id order, and missing ids are
        // dropped.
        Items.Clear();
        
        foreach (long itemId in _itemIds)
        {
            if (entityMap.TryGetValue(itemId, out StepEntity? item))
            {
                Items.Add(item);
            }
        }

        // Unlike the items, the context is kept only if it is a RepresentationContext; otherwise
        // ContextOfItems stays as it was.
        if (entityMap.TryGetValue(_contextOfItemsId, out StepEntity? context))
        {
            if (context is RepresentationContext repContext)
            {
                ContextOfItems = repContext;
            }
        }
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' SURFACE_TEXTURE_REPRESENTATION '{Name}' with {Items.Count} items";
    }
}
