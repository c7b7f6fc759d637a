/*
 * Serializable roughness levels, declared from polished up to very rough.
 */
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedEnum("psiw.solidsharp.core.iwmaterialroughness")]
public enum IwMaterialRoughness
{
    Polished,
    Smooth,
    Medium,
    Rough,
    VeryRough
}
