/*
 * A kinematic pair whose constructor replaces the inherited entity type name with
 * CYLINDRICAL_PAIR.
 */
namespace Teltazo.SolidsSharp.StepFileReader;

internal class CylindricalPair : KinematicPair
{
    internal CylindricalPair(long id)
        : base(id)
    {
        EntityType = "CYLINDRICAL_PAIR";
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' CYLINDRICAL_PAIR '{Name}'";
    }
}
