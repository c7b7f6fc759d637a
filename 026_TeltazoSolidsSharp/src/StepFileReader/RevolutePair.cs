/*
 * A kinematic pair whose constructor replaces the inherited entity type name with REVOLUTE_PAIR.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class RevolutePair : KinematicPair
{
    internal RevolutePair(long id)
        : base(id)
    {
        EntityType = "REVOLUTE_PAIR";
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' REVOLUTE_PAIR '{Name}'";
    }
}
