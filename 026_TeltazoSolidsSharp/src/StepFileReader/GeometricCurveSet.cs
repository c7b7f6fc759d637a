/*
 * Gathers the curves of a GEOMETRIC_CURVE_SET. SetReferences stores the element ids, and
 * ResolveReferences resolves them against the entity map.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class GeometricCurveSet(long id) : StepEntity(id, "GEOMETRIC_CURVE_SET")
{
    // Resolved references
    internal List<Curve> Elements { get; set; } = new List<Curve>();

    // Temporary storage during parsing
    private List<long> _elementIds = new List<long>();

    internal void SetReferences(List<long> elementIds)
    {
        _elementIds = elementIds;
    }

    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Rebuilt on every resolution. Only Curve entities are kept, so ids [3, 4], where 4 names
        // a non-curve, give one element and a display count of 1.
        Elements.Clear();
        
        foreach (long elementId in _elementIds)
        {
            if (entityMap.TryGetValue(elementId, out StepEntity? element))
            {
                if (element is Curve curve)
                {
                    Elements.Add(curve);
                }
            }
        }
    }

    internal override string ToDisplayString()
    {
        return $"GEOMETRIC_CURVE_SET '{Id}' '{Name}' with {Elements.Count} curves";
    }
}
