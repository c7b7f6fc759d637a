/*
 * Converts between GPU texture slot indices and material texture slots, and turns a GPU index into
 * a one-bit mask. ToMaterialSlot casts the integer to GpuMaterialTextureSlot and maps it by name.
 * ToGpuIndex maps back using the literal numbers 0 to 20, in the same order as those names. A
 * round trip returns its input only if GpuMaterialTextureSlot carries those same numbers. GetBit
 * checks its input against Count, while both switches reject unknown input by throwing.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL;

/// <summary>Ordering shared with the GPU material UBO and global texture array.</summary>
internal static class GpuMaterialTextureSlots
{
    /// <summary>
    /// Equals the 21 arms in each switch and the 0 to 20 range in ToGpuIndex. Adding a slot means
    /// updating Count and both switches. GetBit shifts a uint, so Count must stay at 32 or below.
    /// </summary>
    internal const int Count = 21;

    internal static IwMaterialTextureSlot ToMaterialSlot(int gpuIndex)
    {
        // The cast itself never throws. Any integer that matches none of the 21 arms reaches the
        // default arm and throws ArgumentOutOfRangeException carrying the bad value.
        return (GpuMaterialTextureSlot)gpuIndex switch
        {
            GpuMaterialTextureSlot.Diffuse => IwMaterialTextureSlot.Diffuse,
            GpuMaterialTextureSlot.Metalness => IwMaterialTextureSlot.Metalness,
            GpuMaterialTextureSlot.Opacity => IwMaterialTextureSlot.Opacity,
            GpuMaterialTextureSlot.Displacement => IwMaterialTextureSlot.Displacement,
            GpuMaterialTextureSlot.Bump => IwMaterialTextureSlot.Bump,
            GpuMaterialTextureSlot.NormalMap => IwMaterialTextureSlot.NormalMap,
            GpuMaterialTextureSlot.Roughness => IwMaterialTextureSlot.Roughness,
            GpuMaterialTextureSlot.AmbientOcclusion => IwMaterialTextureSlot.AmbientOcclusion,
            GpuMaterialTextureSlot.Emissive => IwMaterialTextureSlot.Emissive,
            GpuMaterialTextureSlot.Clearcoat => IwMaterialTextureSlot.Clearcoat,
            GpuMaterialTextureSlot.ClearcoatRoughness => IwMaterialTextureSlot.ClearcoatRoughness,
            GpuMaterialTextureSlot.ClearcoatNormal => IwMaterialTextureSlot.ClearcoatNormal,
            GpuMaterialTextureSlot.SpecularFactor => IwMaterialTextureSlot.SpecularFactor,
            GpuMaterialTextureSlot.SpecularColor => IwMaterialTextureSlot.SpecularColor,
            GpuMaterialTextureSlot.Transmission => IwMaterialTextureSlot.Transmission,
            GpuMaterialTextureSlot.VolumeThickness => IwMaterialTextureSlot.VolumeThickness,
            GpuMaterialTextureSlot.SheenColor => IwMaterialTextureSlot.SheenColor,
            GpuMaterialTextureSlot.SheenRoughness => IwMaterialTextureSlot.SheenRoughness,
            GpuMaterialTextureSlot.Iridescence => IwMaterialTextureSlot.Iridescence,
            GpuMaterialTextureSlot.IridescenceThickness => IwMaterialTextureSlot.IridescenceThickness,
            GpuMaterialTextureSlot.Anisotropy => IwMaterialTextureSlot.Anisotropy,
            _ => throw new ArgumentOutOfRangeException(nameof(gpuIndex), gpuIndex, "Unknown GPU material texture slot.")
        };
    }

    /// <summary>
    /// Each slot maps to its fixed position in the GPU ordering, so NormalMap gives 5 and
    /// Anisotropy gives 20.
    /// </summary>
    internal static int ToGpuIndex(IwMaterialTextureSlot slot)
        => slot switch
        {
            IwMaterialTextureSlot.Diffuse => 0,
            IwMaterialTextureSlot.Metalness => 1,
            IwMaterialTextureSlot.Opacity => 2,
            IwMaterialTextureSlot.Displacement => 3,
            IwMaterialTextureSlot.Bump => 4,
            IwMaterialTextureSlot.NormalMap => 5,
            IwMaterialTextureSlot.Roughness => 6,
            IwMaterialTextureSlot.AmbientOcclusion => 7,
            IwMaterialTextureSlot.Emissive => 8,
            IwMaterialTextureSlot.Clearcoat => 9,
            IwMaterialTextureSlot.ClearcoatRoughness => 10,
            IwMaterialTextureSlot.ClearcoatNormal => 11,
            IwMaterialTextureSlot.SpecularFactor => 12,
            IwMaterialTextureSlot.SpecularColor => 13,
            IwMaterialTextureSlot.Transmission => 14,
            IwMaterialTextureSlot.VolumeThickness => 15,
            IwMaterialTextureSlot.SheenColor => 16,
            IwMaterialTextureSlot.SheenRoughness => 17,
            IwMaterialTextureSlot.Iridescence => 18,
            IwMaterialTextureSlot.IridescenceThickness => 19,
            IwMaterialTextureSlot.Anisotropy => 20,
            _ => throw new ArgumentOutOfRangeException(nameof(slot), slot, "Unknown material texture slot.")
        };

    internal static uint GetBit(int gpuIndex)
    {
        // The uint cast turns negative indices into huge values, so this one comparison rejects
        // both -1 (which becomes 4294967295) and 21.
        if ((uint)gpuIndex >= Count)
            throw new ArgumentOutOfRangeException(nameof(gpuIndex));
        // Index 5 gives 1u << 5 = 32 (0x20). Masks therefore use only the low 21 bits.
        return 1u << gpuIndex;
    }
}
