namespace PBRTextures;

/// <summary>Extension helpers on <see cref="TextureMapType"/> for inspecting and describing the semantic role of a map.
/// These classifications drive decisions such as whether a map should be loaded as an sRGB color texture, whether it
/// carries a scalar in the range <c>[0,1]</c>, and which material parameters it feeds.</summary>
public static class TextureMapTypeExtensions
{
    /// <summary>Gets a value indicating whether the map stores color information (as opposed to signals or vectors).
    /// Color maps are authored in the encoded display color space (sRGB/Gamma22) unless otherwise stated, while data
    /// maps must be sampled in a linear color space.</summary>
    /// <param name="type">The map type.</param>
    /// <returns><c>true</c> if the map carries color information; otherwise <c>false</c>.</returns>
    public static bool IsColorData( this TextureMapType type ) => type switch
    {
        TextureMapType.BaseColor => true,
        TextureMapType.Diffuse   => true,
        TextureMapType.Emissive  => true,
        TextureMapType.Specular  => true,
        TextureMapType.Sheen     => true,
        TextureMapType.Subsurface => true,
        _ => false,
    };

    /// <summary>Gets the default color space a map of this type is normally stored in.</summary>
    /// <param name="type">The map type.</param>
    /// <returns><see cref="ColorSpace.Srgb"/> for color maps; otherwise <see cref="ColorSpace.Linear"/>.</returns>
    public static ColorSpace DefaultColorSpace( this TextureMapType type )
        => type.IsColorData() ? ColorSpace.Srgb : ColorSpace.Linear;

    /// <summary>Gets a value indicating whether the map is a scalar signal in the range <c>[0,1]</c>.</summary>
    /// <param name="type">The map type.</param>
    /// <returns><c>true</c> if the map is treated as a scalar; otherwise <c>false</c>.</returns>
    public static bool IsScalar( this TextureMapType type ) => type switch
    {
        TextureMapType.Roughness          => true,
        TextureMapType.Smoothness         => true,
        TextureMapType.Metallic           => true,
        TextureMapType.AmbientOcclusion   => true,
        TextureMapType.Glossiness         => true,
        TextureMapType.Height             => true,
        TextureMapType.Displacement       => true,
        TextureMapType.Bump               => true,
        TextureMapType.Opacity            => true,
        TextureMapType.Thickness          => true,
        TextureMapType.Clearcoat          => true,
        TextureMapType.ClearcoatRoughness => true,
        TextureMapType.Transmission       => true,
        TextureMapType.Ior                => true,
        TextureMapType.Curvature          => true,
        TextureMapType.Cavity             => true,
        _ => false,
    };

    /// <summary>Gets a value indicating whether the map belongs to the metallic-roughness PBR workflow.</summary>
    /// <param name="type">The map type.</param>
    /// <returns><c>true</c> if the map participates in the metallic-roughness workflow; otherwise <c>false</c>.</returns>
    public static bool IsMetallicRoughness( this TextureMapType type ) => type switch
    {
        TextureMapType.BaseColor        => true,
        TextureMapType.Roughness          => true,
        TextureMapType.Metallic           => true,
        TextureMapType.AmbientOcclusion   => true,
        _ => false,
    };

    /// <summary>Gets a value indicating whether the map belongs to the specular-glossiness PBR workflow.</summary>
    /// <param name="type">The map type.</param>
    /// <returns><c>true</c> if the map participates in the specular-glossiness workflow; otherwise <c>false</c>.</returns>
    public static bool IsSpecularGlossiness( this TextureMapType type ) => type switch
    {
        TextureMapType.Diffuse    => true,
        TextureMapType.Specular   => true,
        TextureMapType.Glossiness => true,
        _ => false,
    };
}
