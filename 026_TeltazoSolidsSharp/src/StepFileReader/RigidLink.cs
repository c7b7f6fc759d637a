/*
 * A kinematic link whose constructor replaces the inherited entity type with RIGID_LINK.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class RigidLink : KinematicLink
{
    internal RigidLink(long id)
        : base(id)
    {
        EntityType = "RIGID_LINK";
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' RIGID_LINK '{Name}'";
    }
}
