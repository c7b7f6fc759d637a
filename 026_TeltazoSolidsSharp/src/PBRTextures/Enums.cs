/*
 * Declares the fixed integer codes for texture image formats, colour spaces, map roles, channels,
 * workflows, normal-map conventions and validation severity. Every enum carries a PersistedEnum
 * key string and pins each member's value explicitly, so reordering members leaves the codes
 * unchanged. Every enum except ValidationSeverity reserves 0 for Unknown or None, which is also
 * the C# default value.
 */
using Teltazo.SolidsSharp.Core.Persistence;

namespace PBRTextures
{
    [PersistedEnum("psiw.pbrtextures.imageformat")]
    public enum ImageFormat
    {
        Unknown = 0,
        Png = 1,
        Jpeg = 2,
        Bmp = 3,
        Gif = 4,
        Tiff = 5,
        Tga = 6,
        Dds = 7,
        Ktx2 = 8,
        Hdr = 9,
        Exr = 10,
        WebP = 11,
        Psd = 12
    }

    [PersistedEnum("psiw.pbrtextures.colorspace")]
    public enum ColorSpace
    {
        Unknown = 0,
        Linear = 1,
        Srgb = 2
    }

    [PersistedEnum("psiw.pbrtextures.texturemaptype")]
    public enum TextureMapType
    {
        Unknown = 0,
        BaseColor = 1,
        Normal = 2,
        Roughness = 3,
        Smoothness = 4,
        Metallic = 5,
        AmbientOcclusion = 6,
        Diffuse = 7,
        Specular = 8,
        Glossiness = 9,
        Height = 10,
        Displacement = 11,
        Bump = 12,
        Opacity = 13,
        Emissive = 14,
        Subsurface = 15,
        Thickness = 16,
        Anisotropy = 17,
        Clearcoat = 18,
        ClearcoatRoughness = 19,
        Sheen = 20,
        Transmission = 21,
        Ior = 22,
        Curvature = 23,
        Cavity = 24,
        Position = 25,
        Id = 26,
        Packed = 27,
        Custom = 28
    }

    /// <summary>
    /// This is not a Flags enum, and Rgb and Rgba have codes of their own, so Red | Green | Blue
    /// gives 3, which is Blue, not Rgb.
    /// </summary>
    [PersistedEnum("psiw.pbrtextures.texturechannel")]
    public enum TextureChannel
    {
        None = 0,
        Red = 1,
        Green = 2,
        Blue = 3,
        Alpha = 4,
        Rgb = 5,
        Rgba = 6
    }

    [PersistedEnum("psiw.pbrtextures.pbrworkflow")]
    public enum PBRWorkflow
    {
        Unknown = 0,
        MetallicRoughness = 1,
        SpecularGlossiness = 2,
        Mixed = 3
    }

    [PersistedEnum("psiw.pbrtextures.normalmapconvention")]
    public enum NormalMapConvention
    {
        Unknown = 0,
        OpenGL = 1,
        DirectX = 2
    }

    /// <summary>
    /// Info is 0 and therefore the default, and numeric comparison orders Info below Warning below
    /// Error.
    /// </summary>
    [PersistedEnum("psiw.pbrtextures.validationseverity")]
    public enum ValidationSeverity
    {
        Info = 0,
        Warning = 1,
        Error = 2
    }
}
