namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// Geometric alignment with no links to resolve; only its id and name are shown.
/// </summary>
internal class GeometricAlignment(long id) : StepEntity(id, "GEOMETRIC_ALIGNMENT")
{
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Basic implementation - no references to resolve for base GEOMETRIC_ALIGNMENT
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' GEOMETRIC_ALIGNMENT '{Name}'";
    }
}
