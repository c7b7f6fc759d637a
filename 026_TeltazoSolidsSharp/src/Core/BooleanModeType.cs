namespace Teltazo.SolidsSharp.Core;

//  "Monostate enumeration to identify the types of Boolean operations that
//   can be performed:
//   IW_STANDARD_BOOLEAN    - two solid objects are used for the operation and a
//                            new solid object is created.
//   IW_COOKIE_CUTTER       - one curve on surface, one surface and either a new face
//                            or edge curve object is created.
//   IW_IMPRINTING          - one solid or surface and one curve on surface that
//                            separates a face into two parts, two new edges
//                             are created.";
[PersistedEnum("psiw.solidsharp.core.booleanmodetype")]
public enum BooleanModeType
{
    /// <summary>
    /// Standard is 0, the default; the comment above names operand kinds, which are not checked
    /// here.
    /// </summary>
    Standard,
    CookieCutter,
    Imprinting
}
