namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// Perpendicular constraint with no links to resolve; only its id and name are shown.
/// </summary>
internal class PerpendicularTo(long id) : StepEntity(id, "PERPENDICULAR_TO")
{
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Basic implementation - no references to resolve for base PERPENDICULAR_TO
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' PERPENDICULAR_TO '{Name}'";
    }
}
