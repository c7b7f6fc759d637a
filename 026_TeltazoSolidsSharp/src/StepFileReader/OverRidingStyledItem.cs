/*
 * Holds the styles, the styled item and the overridden style of an OVER_RIDING_STYLED_ITEM.
 * SetReferences records their ids, and ResolveReferences replaces them with entities from the
 * entity map, accepting any entity type.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class OverRidingStyledItem(long id) : StepEntity(id, "OVER_RIDING_STYLED_ITEM")
{
    // Resolved references
    internal List<StepEntity> Styles { get; set; } = new List<StepEntity>();
    internal StepEntity Item { get; set; } = null!;
    internal StepEntity OverRiddenStyle { get; set; } = null!;

    // Temporary storage during parsing
    private List<long> _styleIds = new List<long>();
    private int _itemId;
    private int _overRiddenStyleId;

    internal void SetReferences(List<long> styleIds, int itemId, int overRiddenStyleId)
    {
        _styleIds = styleIds;
        _itemId = itemId;
        _overRiddenStyleId = overRiddenStyleId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Cleared so that repeated resolution does not duplicate styles. Missing ids are dropped,
        // and the rest keep their order.
        Styles.Clear();
        
        foreach (long styleId in _styleIds)
        {
            if (entityMap.TryGetValue(styleId, out StepEntity? style))
            {
                Styles.Add(style);
            }
        }

        // Each single reference is resolved independently; a missing id leaves that property
        // unchanged.
        if (entityMap.TryGetValue(_itemId, out StepEntity? item))
        {
            Item = item;
        }

        if (entityMap.TryGetValue(_overRiddenStyleId, out StepEntity? overRiddenStyle))
        {
            OverRiddenStyle = overRiddenStyle;
        }
    }

    internal override string ToDisplayString()
    {
        // Falls back to "Unknown Style" while OverRiddenStyle is null.
        return $"OVER_RIDING_STYLED_ITEM '{Id}' '{Name}' with {Styles.Count} styles overriding {OverRiddenStyle?.EntityType ?? "Unknown Style"}";
    }
}
