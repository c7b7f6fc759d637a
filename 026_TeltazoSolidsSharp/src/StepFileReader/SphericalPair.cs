namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// Spherical pair; it keeps the base resolve, which does nothing.
/// </summary>
internal class SphericalPair : KinematicPair
{
    internal SphericalPair(long id)
        : base(id)
    {
        EntityType = "SPHERICAL_PAIR";
    }

    internal override string ToDisplayString()
    {
        return $"#'{Id}' SPHERICAL_PAIR '{Name}'";
    }
}
