namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// Assembly joint with no links to resolve; only its id and name are shown.
/// </summary>
internal class AssemblyJoint(long id) : StepEntity(id, "ASSEMBLY_JOINT")
{
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Basic implementation - no references to resolve for ASSEMBLY_JOINT
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' ASSEMBLY_JOINT '{Name}'";
    }
}
