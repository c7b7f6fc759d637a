/*
 * Builds Vulkan sampler descriptions from texture wrap settings and keeps one Vulkan sampler for
 * each distinct description. FromTextureMapping turns a mapping's U and V wrap modes into address
 * modes and fixes every other sampler setting. VulkanSamplerCache.GetOrCreate looks that key up
 * and asks the backend's device for a new sampler only on a miss. New samplers must be requested
 * before the backend starts recording frame commands. The cache owns every sampler it creates and
 * destroys them all in Dispose, after which GetOrCreate throws.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;

namespace Teltazo.OpenGL

{
    /// <summary>
    /// Record struct equality compares all nine properties by value, which is what makes this
    /// usable as a dictionary key. Two keys that differ only in MaxLod, say 0 and 1, map to two
    /// separate samplers.
    /// </summary>
    public readonly record struct VulkanSamplerKey : IEquatable<VulkanSamplerKey>
    {
        /// <summary>
        /// Parameter names match the property names, so each assignment needs the this qualifier to
        /// reach the property rather than the parameter.
        /// </summary>
        public VulkanSamplerKey(
            Silk.NET.Vulkan.SamplerAddressMode AddressModeU,
            Silk.NET.Vulkan.SamplerAddressMode AddressModeV,
            Silk.NET.Vulkan.SamplerAddressMode AddressModeW,
            Silk.NET.Vulkan.Filter MinFilter,
            Silk.NET.Vulkan.Filter MagFilter,
            Silk.NET.Vulkan.SamplerMipmapMode MipmapMode,
            float MinLod,
            float MaxLod,
            Silk.NET.Vulkan.BorderColor BorderColor)
        {
            this.AddressModeU = AddressModeU;
            this.AddressModeV = AddressModeV;
            this.AddressModeW = AddressModeW;
            this.MinFilter = MinFilter;
            this.MagFilter = MagFilter;
            this.MipmapMode = MipmapMode;
            this.MinLod = MinLod;
            this.MaxLod = MaxLod;
            this.BorderColor = BorderColor;
        }

        public Silk.NET.Vulkan.SamplerAddressMode
            AddressModeU
        { get; init; }

        public Silk.NET.Vulkan.SamplerAddressMode
            AddressModeV
        { get; init; }

        public Silk.NET.Vulkan.SamplerAddressMode
            AddressModeW
        { get; init; }

        public Silk.NET.Vulkan.Filter
            MinFilter
        { get; init; }

        public Silk.NET.Vulkan.Filter
            MagFilter
        { get; init; }

        public Silk.NET.Vulkan.SamplerMipmapMode
            MipmapMode
        { get; init; }

        public float MinLod
        { get; init; }

        public float MaxLod
        { get; init; }

        public Silk.NET.Vulkan.BorderColor
            BorderColor
        { get; init; }


        /// <summary>
        /// A null mapping gives Repeat on both U and V. W is always Repeat whatever the mapping
        /// says. MinLod and MaxLod are both 0, which limits sampling to the base mip level, so the
        /// linear mipmap mode has no visible effect.
        /// </summary>
        public static VulkanSamplerKey FromTextureMapping(
            TextureMapping? mapping,
            VulkanBackend backend)
        {
            return
                new(
                    AddressModeU:
                        ToSamplerAddressMode(
                            mapping?.WrapU ?? TextureWrapMode.Repeat,
                            backend),
                    AddressModeV:
                        ToSamplerAddressMode(
                            mapping?.WrapV ?? TextureWrapMode.Repeat,
                            backend),
                    AddressModeW:
                        Silk.NET.Vulkan.SamplerAddressMode.Repeat,
                    MinFilter:
                        Silk.NET.Vulkan.Filter.Linear,
                    MagFilter:
                        Silk.NET.Vulkan.Filter.Linear,
                    MipmapMode:
                        Silk.NET.Vulkan.SamplerMipmapMode.Linear,
                    MinLod:
                        0f,
                    MaxLod:
                        0f,
                    BorderColor:
                        Silk.NET.Vulkan.BorderColor.FloatTransparentBlack);
        } // method: FromTextureMapping


        /// <summary>
        /// Maps each wrap mode one to one where Vulkan has the same mode. Values not listed fall
        /// back to Repeat instead of throwing.
        /// </summary>
        private static Silk.NET.Vulkan.SamplerAddressMode
            ToSamplerAddressMode(
                TextureWrapMode wrapMode,
                VulkanBackend backend)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat:
                    return Silk.NET.Vulkan.SamplerAddressMode.Repeat;

                case TextureWrapMode.MirroredRepeat:
                    return Silk.NET.Vulkan.SamplerAddressMode.MirroredRepeat;

                case TextureWrapMode.ClampToEdge:
                    return Silk.NET.Vulkan.SamplerAddressMode.ClampToEdge;

                case TextureWrapMode.ClampToBorder:
                    return Silk.NET.Vulkan.SamplerAddressMode.ClampToBorder;

                // If the backend does not report support for mirror clamp to edge, a device
                // without it gets plain ClampToEdge. The mirroring is lost, but coordinates are
                // still clamped.
                case TextureWrapMode.MirrorClampToEdge:
                    return backend.SupportsSamplerMirrorClampToEdge
                        ? Silk.NET.Vulkan.SamplerAddressMode.MirrorClampToEdge
                        : Silk.NET.Vulkan.SamplerAddressMode.ClampToEdge;

                default:
                    return Silk.NET.Vulkan.SamplerAddressMode.Repeat;
            } // switch
        } // method: ToSamplerAddressMode


        /// <summary>
        /// The out parameters come in the same order as the constructor parameters, so positional
        /// deconstruction returns the fields in constructor order.
        /// </summary>
        public void Deconstruct(
            out Silk.NET.Vulkan.SamplerAddressMode AddressModeU,
            out Silk.NET.Vulkan.SamplerAddressMode AddressModeV,
            out Silk.NET.Vulkan.SamplerAddressMode AddressModeW,
            out Silk.NET.Vulkan.Filter MinFilter,
            out Silk.NET.Vulkan.Filter MagFilter,
            out Silk.NET.Vulkan.SamplerMipmapMode MipmapMode,
            out float MinLod,
            out float MaxLod,
            out Silk.NET.Vulkan.BorderColor BorderColor)
        {
            AddressModeU = this.AddressModeU;
            AddressModeV = this.AddressModeV;
            AddressModeW = this.AddressModeW;
            MinFilter = this.MinFilter;
            MagFilter = this.MagFilter;
            MipmapMode = this.MipmapMode;
            MinLod = this.MinLod;
            MaxLod = this.MaxLod;
            BorderColor = this.BorderColor;
        } // method: Deconstruct
    } // struct: VulkanSamplerKey


    public sealed class VulkanSamplerCache
        :
        IDisposable
    {
        private readonly VulkanBackend _backend;

        /// <summary>
        /// Every sampler stored here was created by this cache and is destroyed only in Dispose, so
        /// callers must not destroy handles they get back.
        /// </summary>
        private readonly Dictionary<VulkanSamplerKey, Silk.NET.Vulkan.Sampler>
           _samplers = new();

        /// <summary>
        /// Set once by Dispose. It turns a second Dispose into a no-op and makes GetOrCreate throw.
        /// </summary>
        private bool _disposed;

        public VulkanSamplerCache(
            VulkanBackend backend)
        {
            _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        }

        public unsafe Silk.NET.Vulkan.Sampler GetOrCreate(VulkanSamplerKey key)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // The lookup comes before the recording check, so keys that are already cached still
            // resolve while a frame is recording. Only a cache miss during recording fails.
            if (_samplers.TryGetValue(key, out var sampler))
                return sampler;

            if (_backend.IsFrameRecording)
            {
                throw new InvalidOperationException(
                    "Material samplers must be created before frame command recording begins.");
            }

            // Copies each key field into the create info. Members not set here keep the struct's
            // default values.
            Silk.NET.Vulkan.SamplerCreateInfo createInfo =
                new()
                {
                    SType =
                        Silk.NET.Vulkan.StructureType.SamplerCreateInfo,
                    MagFilter =
                        key.MagFilter,
                    MinFilter =
                        key.MinFilter,
                    MipmapMode =
                        key.MipmapMode,
                    AddressModeU =
                        key.AddressModeU,
                    AddressModeV =
                        key.AddressModeV,
                    AddressModeW =
                        key.AddressModeW,
                    MinLod =
                        key.MinLod,
                    MaxLod =
                        key.MaxLod,
                    BorderColor =
                        key.BorderColor
                };

            // A null allocator is passed here and again to DestroySampler, so creation and
            // destruction use the same default allocation callbacks.
            Silk.NET.Vulkan.Result result =
                _backend._vk.CreateSampler(
                    _backend._device,
                    in createInfo,
                    null,
                    out sampler);

            // On failure nothing is added to the dictionary, so a later call with the same key
            // tries the creation again.
            if (result != Silk.NET.Vulkan.Result.Success)
            {
                throw new InvalidOperationException(
                    $"Failed to create material sampler: {result}");
            }

            // The sampler is added only after a successful creation, so the dictionary never holds
            // a failed handle.
            _samplers.Add(key, sampler);

            return sampler;
        } // method: GetOrCreate


        public unsafe void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            // If the backend's API object or device is already gone, the destroy calls are
            // skipped. The entries are still cleared below.
            if (_backend._vk is not null
                &&
                _backend._device.Handle != 0)
            {
                foreach (Silk.NET.Vulkan.Sampler sampler
                    in _samplers.Values)
                {
                    // Zero handles are skipped so DestroySampler is never called on a null
                    // sampler.
                    if (sampler.Handle != 0)
                    {
                        _backend._vk.DestroySampler(
                            _backend._device,
                            sampler,
                            null);
                    } // if
                } // foreach
            } // if

            // Clearing drops every handle, so a disposed cache keeps no references to destroyed
            // samplers.
            _samplers.Clear();

            GC.SuppressFinalize(this);
        } // method: Dispose
    } // class: VulkanSamplerCache
} // Teltazo.OpenGL
