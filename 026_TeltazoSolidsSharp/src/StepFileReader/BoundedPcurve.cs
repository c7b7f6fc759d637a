/*
 * Holds a BOUNDED_PCURVE's basis surface and reference curve, first as ids recorded by
 * SetReferences and then as objects that ResolveReferences looks up in the shared entity map, so
 * SetReferences must run before resolution.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class BoundedPcurve(long id) : StepEntity(id, "BOUNDED_PCURVE")
{
    private int _basisSurfaceId;
    private int _referenceToCurveId;

    internal Surface BasisSurface { get; set; } = null!;
    internal Curve ReferenceToCurve { get; set; } = null!;

    internal void SetReferences(int basisSurfaceId, int referenceToCurveId)
    {
        _basisSurfaceId = basisSurfaceId;
        _referenceToCurveId = referenceToCurveId;
    }

    /// <summary>
    /// Each id is looked up and type-checked on its own. A missing id, or an entity of the wrong
    /// type, leaves that property at its previous value, which is null if it was never resolved.
    /// </summary>
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Resolve basis surface
        if (entityMap.TryGetValue(_basisSurfaceId, out StepEntity? basisSurfaceEntity))
        {
            if (basisSurfaceEntity is Surface surface)
            {
                BasisSurface = surface;
            }
        }

        // Resolve reference to curve
        if (entityMap.TryGetValue(_referenceToCurveId, out StepEntity? refCurveEntity))
        {
            if (refCurveEntity is Curve curve)
            {
                ReferenceToCurve = curve;
            }
        }
    }

    internal override string ToDisplayString()
    {
        return $"BOUNDED_PCURVE '{Id}' '{Name}' - bounded parametric curve on surface";
    }
}
