/*
 * Six signed coordinate axes, each positive direction followed by its negative.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.signedmappingaxis")]
public enum SignedMappingAxis
{
    PositiveX,
    NegativeX,
    PositiveY,
    NegativeY,
    PositiveZ,
    NegativeZ
}
