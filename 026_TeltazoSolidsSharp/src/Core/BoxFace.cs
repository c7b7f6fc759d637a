namespace Teltazo.SolidsSharp.Core;

//  "Monostate enumeration to define the six faces of a box";
[PersistedEnum("psiw.solidsharp.core.boxface")]
public enum BoxFace
{
    /// <summary>
    /// None is 0, so a default BoxFace selects no face; the six faces take values 1 to 6.
    /// </summary>
    None,
    PositiveX,
    NegativeX,
    PositiveY,
    NegativeY,
    PositiveZ,
    NegativeZ
}
