/*
 * Pairs a numeric value with a unit entity. SetReferences stores the unit id, and
 * ResolveReferences resolves it later from the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class MeasureRepresentationItem(long id) : StepEntity(id, "MEASURE_REPRESENTATION_ITEM")
{
    private int _unitComponentId;

    internal double ValueComponent { get; set; }
    internal StepEntity UnitComponent { get; set; } = null!;

    internal void SetReferences(int unitComponentId)
    {
        _unitComponentId = unitComponentId;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (entityMap.TryGetValue(_unitComponentId, out StepEntity? unitComponent))
        {
            UnitComponent = unitComponent;
        }
    }

    internal override string ToDisplayString()
    {
        // Shows the unit's entity type name, or "Unknown Unit" when UnitComponent is null, for
        // example "= 2.5 [Unknown Unit]".
        return $"#'{Id}' MEASURE_REPRESENTATION_ITEM '{Name}' = {ValueComponent} [{UnitComponent?.EntityType ?? "Unknown Unit"}]";
    }
}
