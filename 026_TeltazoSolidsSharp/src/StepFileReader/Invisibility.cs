/*
 * Lists the entities an INVISIBILITY marks as invisible. Their ids are stored first and resolved
 * against the entity map later.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class Invisibility(long id) : StepEntity(id, "INVISIBILITY")
{
    // Resolved references
    internal List<StepEntity> InvisibleItems { get; set; } = new List<StepEntity>();

    // Temporary storage during parsing
    private List<long> _invisibleItemIds = new List<long>();

    internal void SetReferences(List<long> invisibleItemIds)
    {
        // A null id list is replaced by an empty one.
        _invisibleItemIds = invisibleItemIds ?? new List<long>();
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Cleared so that each resolution starts fresh. Any entity type found is added and missing
        // ids are dropped, so the display count reflects only the entities found.
        InvisibleItems.Clear();
        
        foreach (long invisibleItemId in _invisibleItemIds)
        {
            if (entityMap.TryGetValue(invisibleItemId, out StepEntity? invisibleItem))
            {
                InvisibleItems.Add(invisibleItem);
            }
        }
    }

    internal override string ToDisplayString()
    {
        return $"INVISIBILITY with {InvisibleItems.Count} invisible items";
    }
}
