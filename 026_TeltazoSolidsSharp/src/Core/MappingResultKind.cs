/*
 * Whether a mapping yields a single UV set or a triplanar result.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.mappingresultkind")]
public enum MappingResultKind
{
    SingleUv,
    Triplanar
}
