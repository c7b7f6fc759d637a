/*
 * Whether a material texture is read as sRGB or as linear color.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.iwmaterialtexturecolorspace")]
public enum IwMaterialTextureColorSpace
{
    Srgb,
    Linear
}
