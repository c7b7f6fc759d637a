namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// Mechanism with no links to resolve; only its id and name are shown.
/// </summary>
internal class Mechanism(long id) : StepEntity(id, "MECHANISM")
{
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Basic implementation - no references to resolve for MECHANISM
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' MECHANISM '{Name}'";
    }
}
