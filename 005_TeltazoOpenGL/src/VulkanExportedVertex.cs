/*
 * Defines structs whose field order is their memory layout for GPU buffers. These are vertex
 * formats built from position, normal and colour vectors, a four-uint block, and a per-material
 * record, along with the feature flags, shading models and texture slots that describe a material.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.InteropServices;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL;

/// <summary>
/// Default struct layout is sequential, so declaration order here is the byte order of each vertex;
/// reordering fields changes the vertex format.
/// </summary>
public struct VertexP
{
    public IwVector3f position;
}

public struct VertexPC
{
    public IwVector3f position;
    public IwVector3f color;
}

public struct VertexPCN
{
    public IwVector3f position;
    public IwVector3f normal;
    public IwVector3f color;
}

public struct VertexPN
{
    public IwVector3f position;
    public IwVector3f normal;
}

/// <summary>
/// Four unsigned integers laid out as the shader's uvec4 (16 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 16)]
[SuppressMessage("Stylecop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "GPU ABI")]
internal struct GpuUInt4
{
    internal uint X;
    internal uint Y;
    internal uint Z;
    internal uint W;

    internal GpuUInt4(uint x, uint y, uint z, uint w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }
}

/// <summary>
/// One GpuUInt4, eleven vectors and six more GpuUInt4 blocks make 288 bytes. The six TextureIndices
/// blocks hold 24 unsigned integers, three more than GpuMaterialTextureSlot.Count.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 16)]
[SuppressMessage("Stylecop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "GPU ABI")]
internal unsafe struct GpuMaterialData
{
    internal GpuUInt4 Meta;
    internal Vector4 Pbr;
    internal Vector4 Emission;
    internal Vector4 Specular;
    internal Vector4 Surface;
    internal Vector4 ClearcoatTransmission;
    internal Vector4 Volume;
    internal Vector4 AdvancedScalars;
    internal Vector4 Sheen;
    internal Vector4 Iridescence;
    internal Vector4 CarPaint;
    internal Vector4 CarPaintFlakeColor;

    internal GpuUInt4 TextureIndices0;
    internal GpuUInt4 TextureIndices1;
    internal GpuUInt4 TextureIndices2;
    internal GpuUInt4 TextureIndices3;
    internal GpuUInt4 TextureIndices4;
    internal GpuUInt4 TextureIndices5;
}

/// <summary>
/// Bits 0 to 11 mark material features and bits 16 to 23 mark the Value flags; bits 12 to 15 are
/// not assigned here.
/// </summary>
[Flags]
internal enum GpuMaterialFeatureFlags : uint
{
    None = 0,
    DoubleSided = 1u << 0,
    Unlit = 1u << 1,
    NormalMapGreenChannelInverted = 1u << 2,
    Clearcoat = 1u << 3,
    Transmission = 1u << 4,
    Volume = 1u << 5,
    Sheen = 1u << 6,
    Iridescence = 1u << 7,
    Anisotropy = 1u << 8,
    Dispersion = 1u << 9,
    BaseColorLinear = 1u << 10,
    BackColorLinear = 1u << 11,
    MetallicValue = 1u << 16,
    RoughnessValue = 1u << 17,
    NormalScaleValue = 1u << 18,
    AmbientOcclusionStrengthValue = 1u << 19,
    EmissiveValue = 1u << 20,
    SpecularValue = 1u << 21,
    DisplacementDistanceValue = 1u << 22,
    CarPaintValue = 1u << 23,
}

/// <summary>
/// These are explicit uint codes, not flags, so one field holds a single shading model.
/// </summary>
internal enum GpuMaterialShadingModel : uint
{
    StandardPbr = 0,
    Unlit = 1,
    CarPaint = 2,
}

/// <summary>
/// Count stays last, so its value 21 equals the number of real slots; adding a slot before it
/// raises Count.
/// </summary>
internal enum GpuMaterialTextureSlot
{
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
    Count
}
