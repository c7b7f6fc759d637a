namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// Base class for the kinematic pairs; the subclasses change only the type name.
/// </summary>
internal class KinematicPair(long id) : StepEntity(id, "KINEMATIC_PAIR")
{
    internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
    {
        // Basic implementation - no references to resolve for base KINEMATIC_PAIR
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' KINEMATIC_PAIR '{Name}'";
    }
}
