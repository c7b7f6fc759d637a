/*
 * Serializable reflectiveness levels, declared from mirror-like down to not reflective at all.
 */
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedEnum("psiw.solidsharp.core.iwmaterialreflectiveness")]
public enum IwMaterialReflectiveness
{
    MirrorLike,
    HighlyReflective,
    MediumReflective,
    Low,
    NotReflective
}
