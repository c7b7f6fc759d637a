/*
 * Mirrors the uniform, per-pixel, header and push-constant blocks of the viewport effects byte for
 * byte. It also declares the matching size constants, state bit flags and lighting mode codes.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace Teltazo.OpenGL;

/// <summary>
/// Two 64-byte matrices plus nine 16-byte blocks total 272 bytes, matching UniformSize; every
/// member is a multiple of 16 bytes, so sequential layout adds no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 16)]
internal struct ViewportEffectsUniform
{
    internal Matrix4x4 InverseView, InverseProjection;
    internal Vector4 Ground, AmbientOcclusion;
    internal GpuUInt4 Dimensions, State;
    internal Vector4 Display, SceneMinimum, SceneMaximum;
    internal Vector4 ShadowLightGeometry, ShadowLightIntensities;
}

[StructLayout(LayoutKind.Sequential, Pack = 16)]
internal struct ViewportEffectsGroundPixel
{
    internal Vector4 ReflectionSum, ShadowSums, SurfaceShadowSums;
}

[StructLayout(LayoutKind.Sequential, Pack = 16)]
internal struct ViewportEffectsAoAccumulationPixel { internal Vector4 VisibilityDepthNormal; }

[StructLayout(LayoutKind.Sequential, Pack = 16)]
internal struct ViewportEffectsBufferHeader { internal GpuUInt4 ExtentGeneration; }

[StructLayout(LayoutKind.Sequential, Pack = 16)]
internal struct ViewportEffectsTilePushConstants { internal GpuUInt4 Tile; }

/// <summary>
/// Seven vectors and one GpuUInt4 total 128 bytes, the minimum push-constant space Vulkan
/// guarantees, so another field may exceed some devices' limit.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 16)]
internal struct ViewportEffectsCompositePushConstants
{
    internal Vector4 BottomColor, TopColor, Controls;
    internal GpuUInt4 Dimensions;
    internal Vector4 ShadowColor;
    internal Vector4 BackgroundRight;
    internal Vector4 BackgroundUp;
    internal Vector4 BackgroundForward;
}

internal static class VulkanViewportEffectsShaderAbi
{
    internal const int UniformSize = 272, HeaderSize = 16, GroundPixelSize = 48;
    internal const int AoAccumulationPixelSize = 16, AoResolvedPixelSize = 4;
    internal const uint MaxAoSamplesPerDispatch = 4096;
    internal const int DisplayControlsSize = 32;
    /// <summary>
    /// Each flag is a distinct bit, so flags combine with OR; a new flag needs the next unused
    /// power of two, 32.
    /// </summary>
    internal const uint GroundEnabled = 1, ShadowsEnabled = 2, ReflectionsEnabled = 4,
        AmbientOcclusionEnabled = 8, SurfaceShadowsEnabled = 16;
    /// <summary>
    /// These are consecutive codes 0 to 3 rather than bits, so they are compared, not combined.
    /// </summary>
    internal const uint OrenNayarLighting = 0, PhongLighting = 1,
        HdriLighting = 2, LegacyOrenNayarLighting = 3;
}
