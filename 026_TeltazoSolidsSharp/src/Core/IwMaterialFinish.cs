/*
 * Serializable surface finish choice: default, glossy, semi-gloss or flat.
 */
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedEnum("psiw.solidsharp.core.iwmaterialfinish")]
public enum IwMaterialFinish
{
    Default,
    Glossy,
    SemiGloss,
    Flat
}
