/*
 * A kinematic pair whose constructor overwrites the inherited entity type with PLANAR_PAIR.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class PlanarPair : KinematicPair
{
    internal PlanarPair(long id)
        : base(id)
    {
        EntityType = "PLANAR_PAIR";
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' PLANAR_PAIR '{Name}'";
    }
}
