/*
 * Serializable slots naming what a material texture feeds: diffuse color, metalness, opacity,
 * surface detail maps, and clearcoat, specular, transmission, sheen, iridescence, anisotropy and
 * flake layers.
 */
namespace Teltazo.SolidsSharp.Core;

//  "Semantic uses for filenames/image data carried on material parameters.";
[Serializable]
[PersistedEnum("psiw.solidsharp.core.iwmaterialtextureslot")]
public enum IwMaterialTextureSlot
{
    /// <summary>
    /// Diffuse is zero, so it is the default value of this type.
    /// </summary>
    Diffuse,
    Metalness,
    Opacity,
    Displacement,
    Bump,
    NormalMap,
    Roughness,
    AmbientOcclusion,
    Emissive,
    Clearcoat,
    ClearcoatRoughness,
    ClearcoatNormal,
    SpecularFactor,
    SpecularColor,
    Transmission,
    VolumeThickness,
    SheenColor,
    SheenRoughness,
    Iridescence,
    IridescenceThickness,
    Anisotropy,
    FlakeVisibility,
    FlakeFacing,
    FlakeSize,
    FlakeColor
}
