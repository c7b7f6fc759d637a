namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// Kinematic path with no links to resolve; only its id and name are shown.
/// </summary>
internal class KinematicPath(long id) : StepEntity(id, "KINEMATIC_PATH")
{
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Basic implementation - no references to resolve for base KINEMATIC_PATH
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' KINEMATIC_PATH '{Name}'";
    }
}
