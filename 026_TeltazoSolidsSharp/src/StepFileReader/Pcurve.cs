/*
 * Stores a PCURVE's basis surface and reference curve as ids, then resolves them from the entity
 * map once SetReferences has run.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class Pcurve(long id) : StepEntity(id, "PCURVE")
{
    private int _basisSurfaceId;
    private int _referenceToCurveId;

    internal StepEntity BasisSurface { get; set; } = null!;
    internal StepEntity ReferenceToCurve { get; set; } = null!;

    internal void SetReferences(int basisSurfaceId, int referenceToCurveId)
    {
        _basisSurfaceId = basisSurfaceId;
        _referenceToCurveId = referenceToCurveId;
    }

    /// <summary>
    /// Unlike the bounded variant, both references accept any entity type, because the properties
    /// are typed as StepEntity. Only a missing id leaves a property unchanged, which is null if it
    /// was never resolved.
    /// </summary>
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        if (entityMap.TryGetValue(_basisSurfaceId, out StepEntity? basisSurface))
        {
            BasisSurface = basisSurface;
        }

        if (entityMap.TryGetValue(_referenceToCurveId, out StepEntity? refCurve))
        {
            ReferenceToCurve = refCurve;
        }
    }

    internal override string ToDisplayString()
    {
        return $"PCURVE '{Id}' '{Name}' - curve on surface";
    }
}
