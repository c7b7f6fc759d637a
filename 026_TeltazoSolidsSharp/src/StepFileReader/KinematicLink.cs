namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// Kinematic link with no links to resolve; subclasses change only the type name.
/// </summary>
internal class KinematicLink(long id) : StepEntity(id, "KINEMATIC_LINK")
{
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Basic implementation - no references to resolve for base KINEMATIC_LINK
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' KINEMATIC_LINK '{Name}'";
    }
}
