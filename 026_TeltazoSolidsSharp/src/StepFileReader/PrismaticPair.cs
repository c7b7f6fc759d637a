/*
 * A kinematic pair whose constructor replaces the inherited entity type name with PRISMATIC_PAIR.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class PrismaticPair : KinematicPair
{
    internal PrismaticPair(long id)
        : base(id)
    {
        EntityType = "PRISMATIC_PAIR";
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' PRISMATIC_PAIR '{Name}'";
    }
}
