namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// Kinematic joint with no links to resolve; only its id and name are shown.
/// </summary>
internal class KinematicJoint(long id) : StepEntity(id, "KINEMATIC_JOINT")
{
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Basic implementation - no references to resolve for base KINEMATIC_JOINT
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' KINEMATIC_JOINT '{Name}'";
    }
}
