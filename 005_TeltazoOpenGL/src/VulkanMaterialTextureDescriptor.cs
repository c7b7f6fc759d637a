/*
 * Keeps two reference-keyed caches: one GPU texture per texture map, and one texture descriptor
 * per material instance. A texture lookup first checks the cache, otherwise decodes a bitmap
 * through the backend's image cache, then uploads it and stores it. When two uploads race for the
 * same map, the first sample-ready result stays in the cache. A material descriptor lookup
 * resolves the definition's texture maps in one batch and may register them in the global bindless
 * table. It then reuses the cached descriptor when every recorded identity still matches, or
 * builds a new one with Refresh and replaces the cache entry. Each class guards a live set and its
 * cache with its own lock, and Dispose removes the instance from both and hands GPU handles to the
 * backend's deferred deletion.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using global::SkiaSharp;
using Silk.NET.Vulkan;

// CPU-side cache of Vulkan textures decoded from IwTextureMap payloads.
namespace Teltazo.OpenGL;

/// <summary>
/// Holds one uploaded texture for one IwTextureMap. The constructor adds every instance to
/// LiveResources, so DisposeAll also reaches instances that never entered Resources, such as one
/// discarded by StoreCached.
/// </summary>
public sealed class VulkanTextureMapResource : IDisposable
{
    /// <summary>
    /// Guards LiveResources, Resources and the _disposed check in Dispose; lock holders do only
    /// dictionary and set work.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// Holds every constructed instance that has not been disposed yet.
    /// </summary>
    private static readonly HashSet<VulkanTextureMapResource> LiveResources = [];
    /// <summary>
    /// Keys by object identity, so two distinct map objects with equal contents get separate cache
    /// entries and separate uploads.
    /// </summary>
    private static readonly Dictionary<IwTextureMap, VulkanTextureMapResource> Resources =
        new(ReferenceEqualityComparer.Instance);

    private readonly IwTextureMap _owner;
    private bool _disposed;

    private VulkanTextureMapResource(IwTextureMap owner, VulkanTextureInfo texture)
    {
        _owner = owner;
        Texture = texture;
        lock (CacheGate)
        {
            LiveResources.Add(this);
        }
    }

    public VulkanTextureInfo Texture { get; }
    public bool IsSampledReady => Texture.IsSampledReady;

    /// <summary>
    /// Returns null for a null map, while a frame is recording, when decoding yields no bitmap, or
    /// when the upload is not sample-ready.
    /// </summary>
    public static VulkanTextureMapResource? GetOrCreate(IwTextureMap? textureMap)
    {
        if (textureMap is null)
            return null;
        // Nothing is created while the backend reports a recording frame; the caller gets null and
        // must ask again later.
        if (Graphics.Vulkan?.IsFrameRecording == true)
            return null;

        // ResolveCpuSide fills at most one side: a cached resource, or a freshly decoded bitmap.
        var (cached, bitmap) = ResolveCpuSide(textureMap);
        if (cached is not null)
            return cached;
        if (bitmap == null)
            return null;

        return UploadToGpu(textureMap, bitmap);
    }

    /// <summary>
    /// Batch variant of GetOrCreate. Decodes distinct textures on the CPU in parallel and
    /// uploads/caches serially. Result array stays parallel to the inputs.
    /// </summary>
    public static VulkanTextureMapResource?[] GetOrCreateBatch(params IwTextureMap?[] textureMaps)
    {
        // Entries stay null for null inputs and for maps that fail to resolve; while a frame is
        // recording every entry stays null.
        var results = new VulkanTextureMapResource?[textureMaps.Length];
        if (Graphics.Vulkan?.IsFrameRecording == true)
            return results;

        // Deduplicates by reference. For example, inputs [A, null, B, A] give uniqueMaps [A, B]
        // and indices [0, -1, 1, 0], so A is decoded and uploaded once.
        var uniqueMaps = new List<IwTextureMap>();
        var reverse = new Dictionary<IwTextureMap, int>(ReferenceEqualityComparer.Instance);
        var indices = new int[textureMaps.Length];
        Array.Fill(indices, -1);
        for (int i = 0; i < textureMaps.Length; i++)
        {
            var map = textureMaps[i];
            if (map is null)
                continue;
            if (!reverse.TryGetValue(map, out var u))
            {
                u = uniqueMaps.Count;
                uniqueMaps.Add(map);
                reverse.Add(map, u);
            }
            indices[i] = u;
        }

        var cpuResults = new (VulkanTextureMapResource? Cached, SKBitmap? Bitmap)[uniqueMaps.Count];
        // Each iteration writes only its own slot of cpuResults, so the array needs no lock; the
        // cache reads inside ResolveCpuSide take CacheGate themselves.
        Parallel.For(0, uniqueMaps.Count, i => cpuResults[i] = ResolveCpuSide(uniqueMaps[i]));

        var gpuResults = new VulkanTextureMapResource?[uniqueMaps.Count];
        // Uploads and cache stores run one at a time on the calling thread.
        for (int i = 0; i < uniqueMaps.Count; i++)
        {
            var (cached, bitmap) = cpuResults[i];
            if (cached is not null)
                gpuResults[i] = cached;
            else if (bitmap is not null)
                gpuResults[i] = UploadToGpu(uniqueMaps[i], bitmap);
        }

        // Fans the per-unique results back out; an index of -1 leaves the null from the array's
        // initial state.
        for (int i = 0; i < textureMaps.Length; i++)
        {
            var idx = indices[i];
            if (idx >= 0)
                results[i] = gpuResults[idx];
        }

        return results;
    }

    // Thread-safe: any cached resource, or a fresh decode. Null map returns (null, null).
    private static (VulkanTextureMapResource? Cached, SKBitmap? Bitmap) ResolveCpuSide(IwTextureMap? textureMap)
    {
        if (textureMap is null)
            return (null, null);

        // A cached entry that exists but is not sample-ready counts as a miss, so a new decode is
        // attempted.
        var cached = GetCached(textureMap);
        if (cached is not null)
            return (cached, null);

        // Returns a null bitmap when no Vulkan backend exists or the image cache yields none.
        return (null, Graphics.Vulkan?.TextureImages.GetOrCreate(textureMap));
    }

    private static VulkanTextureMapResource? UploadToGpu(IwTextureMap textureMap, SKBitmap bitmap)
    {
        if (Graphics.Vulkan == null)
            return null;

        var resource = new VulkanTextureMapResource(
            textureMap,
            Graphics.Vulkan.CreateImageFromBitmap(bitmap));
        // A resource whose texture cannot be sampled is disposed at once and never reaches the
        // cache.
        if (!resource.IsSampledReady)
        {
            resource.Dispose();
            return null;
        }
        // May return a different instance than the one just built, if another ready resource was
        // stored first.
        return StoreCached(textureMap, resource);
    }

    private static VulkanTextureMapResource? GetCached(IwTextureMap textureMap)
    {
        lock (CacheGate)
        {
            // A stale, not-ready entry is reported as absent but stays in the dictionary until
            // StoreCached replaces it.
            return Resources.TryGetValue(textureMap, out var resource) && resource.IsSampledReady
                ? resource
                : null;
        }
    }

    private static VulkanTextureMapResource StoreCached(IwTextureMap textureMap, VulkanTextureMapResource resource)
    {
        VulkanTextureMapResource? replaced = null;
        var result = resource;
        lock (CacheGate)
        {
            // First ready entry wins. An existing ready resource is kept and the new one is
            // discarded; otherwise the new one takes the slot and any not-ready predecessor is
            // discarded.
            if (Resources.TryGetValue(textureMap, out var existing) && existing.IsSampledReady)
            {
                result = existing;
            }
            else
            {
                Resources[textureMap] = resource;
                replaced = existing;
            }
        }

        // Disposal runs after the lock is released. The discarded instance is either the new
        // resource or the displaced predecessor, never the one returned.
        if (!ReferenceEquals(result, resource))
            resource.Dispose();
        else
            replaced?.Dispose();

        return result;
    }

    /// <summary>
    /// Works on a snapshot, because each Dispose removes itself from LiveResources and would
    /// otherwise change the set during enumeration.
    /// </summary>
    public static void DisposeAll()
    {
        VulkanTextureMapResource[] resources;
        lock (CacheGate)
        {
            resources = LiveResources.ToArray();
        }

        foreach (var texture in resources)
            texture.Dispose();
    }

    public void Dispose()
    {
        lock (CacheGate)
        {
            // Repeated calls return here, so the texture is handed to deferred deletion only once.
            if (_disposed)
                return;
            _disposed = true;
            LiveResources.Remove(this);
            // Removes the cache entry only if it still points to this instance, so disposing a
            // displaced resource cannot evict its successor.
            if (Resources.TryGetValue(_owner, out var cached) && ReferenceEquals(cached, this))
                Resources.Remove(_owner);
        }

        // With no backend, the texture is only dropped from the bookkeeping and nothing is queued
        // for deletion.
        if (Graphics.Vulkan != null)
            Graphics.Vulkan.DeferDeleteMapTexture(Texture);

        GC.SuppressFinalize(this);
    }
}

// CPU-side cache of Vulkan descriptor sets referencing GPU-uploaded texture maps.
public sealed class VulkanMaterialTextureDescriptor : IDisposable
{
    // Count of VkDescriptorImageInfo slots the fixed-set layout expects.
    public const uint MapCount = 14;

    /// <summary>
    /// A separate lock from the texture cache; it guards LiveDescriptors, Descriptors and the
    /// _disposed recheck in Dispose.
    /// </summary>
    private static readonly object CacheGate = new();
    private static readonly HashSet<VulkanMaterialTextureDescriptor> LiveDescriptors = [];
    private static readonly Dictionary<IwMaterialInstance, VulkanMaterialTextureDescriptor> Descriptors =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Indexed by fixed-set index 0 to 6; bits 5 and 6 are absent, and Refresh sets 0x20 (bit 5)
    /// separately for an inverted normal green channel.
    /// </summary>
    private static readonly uint[] LegacyMapFlagBits =
    [
        1u << 0, // diffuse
        1u << 1, // roughness
        1u << 2, // normal
        1u << 3, // ambient occlusion
        1u << 4, // displacement
        1u << 7, // alpha
        1u << 8, // metalness
    ];

    // Maps fixed-set image index to GpuMaterialTextureSlot index.
    private static readonly int[] MapGpuIndices =
    [
        0,
        6,
        5,
        7,
        3,
        2,
        1,
        4,
        8,
        9,
        10,
        11,
        12,
        13,
    ];

    /// <summary>
    /// These seven maps and seven resources record what the last Refresh bound for each role, for
    /// Matches to compare against.
    /// </summary>
    private IwTextureMap? _diffuseMap;
    private IwTextureMap? _roughnessMap;
    private IwTextureMap? _normalMap;
    private IwTextureMap? _ambientOcclusionMap;
    private IwTextureMap? _displacementMap;
    private IwTextureMap? _alphaMap;
    private IwTextureMap? _metalnessMap;
    private VulkanTextureMapResource? _diffuseResource;
    private VulkanTextureMapResource? _roughnessResource;
    private VulkanTextureMapResource? _normalResource;
    private VulkanTextureMapResource? _ambientOcclusionResource;
    private VulkanTextureMapResource? _displacementResource;
    private VulkanTextureMapResource? _alphaResource;
    private VulkanTextureMapResource? _metalnessResource;
    /// <summary>
    /// Sampler, bindless epoch and identity, and the full-set flag are recorded by Refresh and
    /// compared by Matches or CanPreserveBindless.
    /// </summary>
    private VulkanSamplerKey _samplerKey;
    private bool _normalGreenChannelInverted;
    private ulong _bindlessDescriptorEpoch;
    private ulong _bindlessBindingIdentity;
    private bool _fixedSetIncludesMaterialSlots;
    private readonly IwMaterialInstance _owner;
    private bool _disposed;

    /// <summary>
    /// These three arrays have one entry per GPU slot index 0 to 20, the same range that the
    /// ToMaterialSlot loops walk.
    /// </summary>
    private readonly IwTextureMap?[] _resolvedMaps = new IwTextureMap?[21];
    private readonly VulkanTextureMapResource?[] _resolvedResources = new VulkanTextureMapResource?[21];
    private readonly uint[] _bindlessTextureIndices = new uint[21];

    private VulkanMaterialTextureDescriptor(IwMaterialInstance? owner)
    {
        _owner = owner!;
        lock (CacheGate)
        {
            LiveDescriptors.Add(this);
        }
    }

    /// <summary>
    /// Returns only a descriptor that is cached and not disposed; its validity is checked
    /// separately by callers.
    /// </summary>
    internal static VulkanMaterialTextureDescriptor? GetCached(IwMaterialInstance? materialInstance)
    {
        if (materialInstance is null)
            return null;
        lock (CacheGate)
        {
            return Descriptors.TryGetValue(materialInstance, out var descriptor) && !descriptor._disposed
                ? descriptor
                : null;
        }
    }

    /// <summary>
    /// Removes the entry under the lock and disposes it afterwards; Dispose takes the same lock.
    /// </summary>
    internal static void Remove(IwMaterialInstance? materialInstance)
    {
        if (materialInstance is null)
            return;
        VulkanMaterialTextureDescriptor? removed = null;
        lock (CacheGate)
        {
            if (Descriptors.TryGetValue(materialInstance, out removed))
                Descriptors.Remove(materialInstance);
        }
        removed?.Dispose();
    }

    /// <summary>
    /// Replaces the entry unconditionally and disposes the previous descriptor, unless the same
    /// instance was stored again.
    /// </summary>
    private static void StoreCached(IwMaterialInstance materialInstance, VulkanMaterialTextureDescriptor descriptor)
    {
        VulkanMaterialTextureDescriptor? removed = null;
        lock (CacheGate)
        {
            Descriptors.TryGetValue(materialInstance, out removed);
            Descriptors[materialInstance] = descriptor;
        }
        if (!ReferenceEquals(removed, descriptor))
            removed?.Dispose();
    }

    private static VulkanMaterialTextureDescriptor[] GetLiveDescriptors()
    {
        lock (CacheGate)
        {
            return LiveDescriptors.ToArray();
        }
    }

    public DescriptorSet DescriptorSet { get; private set; }
    public DescriptorPool DescriptorPool { get; private set; }
    public ulong DescriptorEpoch { get; private set; }
    public uint PbrMaterialFlags { get; private set; }
    public uint AvailableTextureMask { get; private set; }
    internal uint[] BindlessTextureIndices => _bindlessTextureIndices;
    internal ulong BindlessBindingIdentity => _bindlessBindingIdentity;
    /// <summary>
    /// Usable only when a fixed set exists, was written in the current shared descriptor epoch, and
    /// its pool is still alive.
    /// </summary>
    public bool IsValid => DescriptorSet.Handle != 0
                           && DescriptorEpoch == VulkanPipelineMaster.SharedDescriptorEpoch
                           && VulkanPipelineMaster.IsPoolAlive(VulkanBackend.DescriptorCacheKind.Texture, DescriptorPool);
    /// <summary>
    /// Bindless indices stay usable only while the global table exists and has not moved to a new
    /// epoch since registration.
    /// </summary>
    internal bool IsBindlessValid => VulkanGlobalMaterialTextures.IsAvailable
                                     && _bindlessDescriptorEpoch == VulkanGlobalMaterialTextures.Epoch;

    /// <summary>
    /// Checks only the 14 GPU slots in MapGpuIndices, whereas HasAnyTexture checks all 21.
    /// </summary>
    internal static bool HasSupportedTexture(IwMaterialDefinition definition)
    {
        foreach (var gpuSlot in MapGpuIndices)
        {
            if (definition.GetTexture(GpuMaterialTextureSlots.ToMaterialSlot(gpuSlot)) != null)
                return true;
        }
        return false;
    }

    internal static bool HasAnyTexture(IwMaterialDefinition definition)
    {
        for (int i = 0; i < 21; i++)
        {
            if (definition.GetTexture(GpuMaterialTextureSlots.ToMaterialSlot(i)) != null)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Answers from AvailableTextureMask, which Refresh fills from bindless registration or from
    /// sample-ready fixed-set textures.
    /// </summary>
    internal bool IsTextureAvailable(IwMaterialTextureSlot slot)
    {
        var gpuIndex = GpuMaterialTextureSlots.ToGpuIndex(slot);
        return (AvailableTextureMask & GpuMaterialTextureSlots.GetBit(gpuIndex)) != 0;
    }

    /// <summary>
    /// Shared, epoch-validated descriptor per IwMaterialInstance. Callers never destroy it.
    /// Returns null when textures or GPU resources are unavailable.
    /// </summary>
    public static VulkanMaterialTextureDescriptor? GetOrCreate(
        IwMaterialInstance? materialInstance,
        bool requireFixedDescriptor = false,
        bool requireBindlessDescriptor = true,
        bool fixedDiffuseOnly = false)
    {
        // A material without any texture in the 21 slots has its cached descriptor removed and
        // disposed, and gets null.
        var definition = materialInstance?.BaseMaterial?.MaterialDef;
        if (definition == null || !HasAnyTexture(definition))
        {
            Remove(materialInstance);
            return null;
        }

        var backend = Graphics.Vulkan;
        // Like texture creation, descriptor work is skipped while a frame is recording.
        if (backend == null || backend.IsFrameRecording)
            return null;

        var cached = GetCached(materialInstance);
        var samplerKey = VulkanSamplerKey.FromTextureMapping(materialInstance!.TextureMapping, backend);
        // With bindless requested and available, the fixed set is built only when
        // requireFixedDescriptor asks for it or the cached fixed set is still valid. With bindless
        // unavailable, needsFixedDescriptor is always true.
        var useBindless = requireBindlessDescriptor && VulkanGlobalMaterialTextures.IsAvailable;
        var fullFixedTextureSet = requireFixedDescriptor || !useBindless;
        // Preserving applies only when bindless is not used now, but the cached bindless state is
        // still valid for the same maps and sampler.
        var canPreserveBindless = !useBindless
                                  && (cached?.CanPreserveBindless(definition, samplerKey) ?? false);
        var bindlessRequirementSatisfied = useBindless || canPreserveBindless;
        var needsFixedDescriptor = fullFixedTextureSet || (cached?.IsValid ?? false);
        // For example, with fixedDiffuseOnly set, bindless unavailable, nothing preserved and no
        // valid cache, this evaluates to true and (false or false or false), which is false. The
        // map array then holds only the diffuse texture.
        var fixedBindingSatisfied = needsFixedDescriptor
                                    && (!fixedDiffuseOnly || (cached?.IsValid is true &&
                                        cached._fixedSetIncludesMaterialSlots) || bindlessRequirementSatisfied);

        IwTextureMap?[] resolvedMaps;
        VulkanTextureMapResource?[] resolvedResources;
        var bindlessTextureIndices = new uint[21];
        uint availableTextureMask = 0;
        ulong bindlessDescriptorEpoch = 0;
        ulong bindlessBindingIdentity = 0;

        // Reuses the cached resolution and bindless registration without resolving or registering
        // the textures again.
        if (canPreserveBindless)
        {
            resolvedMaps = (IwTextureMap?[])cached!._resolvedMaps.Clone();
            resolvedResources = (VulkanTextureMapResource?[])cached._resolvedResources.Clone();
            Array.Copy(cached._bindlessTextureIndices, bindlessTextureIndices, bindlessTextureIndices.Length);
            availableTextureMask = cached.AvailableTextureMask;
            bindlessDescriptorEpoch = cached._bindlessDescriptorEpoch;
            bindlessBindingIdentity = cached._bindlessBindingIdentity;
        }
        else
        {
            // Resolves only the slots the chosen mode needs, then uploads them in one batch.
            resolvedMaps = CreateResolvedMapArray(definition, useBindless, fixedBindingSatisfied);
            resolvedResources = VulkanTextureMapResource.GetOrCreateBatch(resolvedMaps);
        }

        // Permutes GPU slots into fixed-set order; for example, fixed index 1 (roughness) reads
        // GPU slot 6, and fixed index 2 reads slot 5.
        var mapResources = new VulkanTextureMapResource?[14];
        for (int i = 0; i < 14; i++)
            mapResources[i] = resolvedResources[MapGpuIndices[i]];

        var diffuse = mapResources[0];
        var roughness = mapResources[1];
        var normal = mapResources[2];
        var ambientOcclusion = mapResources[3];
        var displacement = mapResources[4];
        var alpha = mapResources[5];
        var metalness = mapResources[6];
        var sampler = backend.GetOrCreateMaterialSampler(samplerKey);
        // A returned index of 0 means the slot has no usable bindless texture, so its bit stays
        // clear in availableTextureMask.
        if (useBindless)
        {
            bindlessDescriptorEpoch = VulkanGlobalMaterialTextures.Epoch;
            for (var i = 0; i < 21; i++)
            {
                var index = VulkanGlobalMaterialTextures.GetOrCreateIndex(resolvedResources[i], sampler);
                bindlessTextureIndices[i] = index;
                if (index != 0)
                    availableTextureMask |= GpuMaterialTextureSlots.GetBit(i);
            }
            bindlessBindingIdentity = VulkanGlobalMaterialTextures.GetBindingIdentity(bindlessTextureIndices);
        }

        // The cached descriptor is returned only if every recorded identity matches, and the fixed
        // set or bindless state it must provide is still valid.
        if (cached is not null
            && cached.Matches(
                definition,
                diffuse,
                roughness,
                normal,
                ambientOcclusion,
                displacement,
                alpha,
                metalness,
                samplerKey,
                resolvedMaps,
                resolvedResources,
                bindlessTextureIndices,
                bindlessDescriptorEpoch,
                bindlessBindingIdentity,
                fixedBindingSatisfied)
            && (!needsFixedDescriptor || cached.IsValid)
            && (!bindlessRequirementSatisfied || cached.IsBindlessValid))
        {
            return cached;
        }

        // On failure the new descriptor is disposed and any previous cache entry stays in place.
        var descriptor = new VulkanMaterialTextureDescriptor(materialInstance);
        if (!descriptor.Refresh(
                definition,
                diffuse,
                roughness,
                normal,
                ambientOcclusion,
                displacement,
                alpha,
                metalness,
                samplerKey,
                sampler,
                resolvedMaps,
                resolvedResources,
                bindlessTextureIndices,
                bindlessDescriptorEpoch,
                bindlessBindingIdentity,
                availableTextureMask,
                bindlessRequirementSatisfied,
                needsFixedDescriptor,
                fixedBindingSatisfied))
        {
            descriptor.Dispose();
            return null;
        }

        // Replacing the entry disposes the previous descriptor for this material.
        StoreCached(materialInstance, descriptor);
        return descriptor;
    }

    /// <summary>
    /// Objects stay live and cached. Their recorded state is zeroed, so IsValid turns false and
    /// later comparisons see empty snapshots.
    /// </summary>
    public static void InvalidateAllDescriptors()
    {
        foreach (var descriptor in GetLiveDescriptors())
        {
            descriptor.DescriptorSet = default;
            descriptor.DescriptorPool = default;
            descriptor.DescriptorEpoch = 0;
            descriptor.PbrMaterialFlags = 0;
            descriptor.AvailableTextureMask = 0;
            Array.Clear(descriptor._resolvedMaps);
            Array.Clear(descriptor._resolvedResources);
            Array.Clear(descriptor._bindlessTextureIndices);
            descriptor._bindlessDescriptorEpoch = 0;
            descriptor._bindlessBindingIdentity = 0;
            descriptor._fixedSetIncludesMaterialSlots = false;
        }
    }

    public static void DisposeAll()
    {
        foreach (var materialTextures in GetLiveDescriptors())
            materialTextures.Dispose();
    }

    /// <summary>
    /// Requires valid bindless state, the same sampler, the same map object in each of the 21
    /// slots, and a sample-ready resource wherever a map is present.
    /// </summary>
    private bool CanPreserveBindless(IwMaterialDefinition definition, VulkanSamplerKey samplerKey)
    {
        if (!IsBindlessValid || _samplerKey != samplerKey)
            return false;

        for (int i = 0; i < 21; i++)
        {
            var map = definition.GetTexture(GpuMaterialTextureSlots.ToMaterialSlot(i));
            if (!ReferenceEquals(_resolvedMaps[i], map))
                return false;
            if (map != null && _resolvedResources[i]?.IsSampledReady != true)
                return false;
        }
        return true;
    }
    
    /// <summary>
    /// Compares references, not contents. The last parameter receives fixedBindingSatisfied from
    /// GetOrCreate and is checked against _fixedSetIncludesMaterialSlots.
    /// </summary>
    private bool Matches(
        IwMaterialDefinition definition,
        VulkanTextureMapResource? diffuse,
        VulkanTextureMapResource? roughness,
        VulkanTextureMapResource? normal,
        VulkanTextureMapResource? ambientOcclusion,
        VulkanTextureMapResource? displacement,
        VulkanTextureMapResource? alpha,
        VulkanTextureMapResource? metalness,
        VulkanSamplerKey samplerKey,
        IwTextureMap?[] resolvedMaps,
        VulkanTextureMapResource?[] resolvedResources,
        uint[] bindlessTextureIndices,
        ulong bindlessDescriptorEpoch,
        ulong bindlessBindingIdentity,
        bool fullFixedTextureSet)
    {
        return ReferenceEquals(_diffuseMap, definition.DiffuseTexture)
               && ReferenceEquals(_roughnessMap, definition.RoughnessTexture)
               && ReferenceEquals(_normalMap, definition.NormalMap)
               && ReferenceEquals(_ambientOcclusionMap, definition.AmbientOcclusionTexture)
               && ReferenceEquals(_displacementMap, definition.DisplacementTexture)
               && ReferenceEquals(_alphaMap, definition.OpacityTexture)
               && ReferenceEquals(_metalnessMap, definition.Metalness)
               && ReferenceEquals(_diffuseResource, diffuse)
               && ReferenceEquals(_roughnessResource, roughness)
               && ReferenceEquals(_normalResource, normal)
               && ReferenceEquals(_ambientOcclusionResource, ambientOcclusion)
               && ReferenceEquals(_displacementResource, displacement)
               && ReferenceEquals(_alphaResource, alpha)
               && ReferenceEquals(_metalnessResource, metalness)
               && _samplerKey == samplerKey
               && _normalGreenChannelInverted == definition.NormalMapGreenChannelInverted
               && _bindlessDescriptorEpoch == bindlessDescriptorEpoch
               && _bindlessBindingIdentity == bindlessBindingIdentity
               && _fixedSetIncludesMaterialSlots == fullFixedTextureSet
               && ReferenceArraysEqual(_resolvedMaps, resolvedMaps)
               && ReferenceArraysEqual(_resolvedResources, resolvedResources)
               && _bindlessTextureIndices.AsSpan().SequenceEqual(bindlessTextureIndices);
    }

    /// <summary>
    /// Returns false before touching any field if the fixed set cannot be built, so a failed
    /// Refresh leaves the instance empty.
    /// </summary>
    private unsafe bool Refresh(
        IwMaterialDefinition definition,
        VulkanTextureMapResource? diffuse,
        VulkanTextureMapResource? roughness,
        VulkanTextureMapResource? normal,
        VulkanTextureMapResource? ambientOcclusion,
        VulkanTextureMapResource? displacement,
        VulkanTextureMapResource? alpha,
        VulkanTextureMapResource? metalness,
        VulkanSamplerKey samplerKey,
        Sampler sampler,
        IwTextureMap?[] resolvedMaps,
        VulkanTextureMapResource?[] resolvedResources,
        uint[] bindlessTextureIndices,
        ulong bindlessDescriptorEpoch,
        ulong bindlessBindingIdentity,
        uint bindlessAvailableTextureMask,
        bool useBindless,
        bool needsFixedDescriptor,
        bool fullFixedTextureSet)
    {
        // Map fixed-set slots to GPU slots via the MapGpuIndices permutation.
        var mapResources = new VulkanTextureMapResource?[14];
        for (int i = 0; i < mapResources.Length; i++)
            mapResources[i] = resolvedResources[MapGpuIndices[i]];

        // Only sample-ready resources set bits. For example, a ready fixed index 0 sets legacy bit
        // 1<<0 and GpuMaterialTextureSlots.GetBit(0). A ready index 7 sets no legacy bit, because
        // the table has 7 entries, but does set GetBit(4).
        var availableMapFlags = 0u;
        uint pbrFlags = 0;
        for (int i = 0; i < 14; i++)
        {
            if (!(mapResources[i]?.IsSampledReady ?? false))
                continue;

            if (i < LegacyMapFlagBits.Length)
                availableMapFlags |= LegacyMapFlagBits[i];

            pbrFlags |= GpuMaterialTextureSlots.GetBit(MapGpuIndices[i]);
        }

        var descriptorSet = default(DescriptorSet);
        var descriptorPool = default(DescriptorPool);
        // The fixed set needs the dummy texture ready and a set allocated; either failure makes
        // Refresh return false.
        if (needsFixedDescriptor)
        {
            var fallbackTexture = VulkanPipelineMaster.DummySampledTexture;
            if (fallbackTexture == null || !fallbackTexture.IsSampledReady)
                return false;
            if (!VulkanPipelineMaster.TryAllocateTextureDescriptorSet(out descriptorSet, out descriptorPool))
                return false;

            // One binding per fixed-set slot; missing textures use the fallback texture.
            var imageInfos = stackalloc DescriptorImageInfo[14];
            // Every one of the 14 bindings is written, so the set has no unbound slot.
            for (var binding = 0; binding < 14; binding++)
            {
                var texture = mapResources[binding]?.Texture ?? fallbackTexture;
                imageInfos[binding] = new DescriptorImageInfo
                {
                    Sampler = sampler,
                    ImageView = texture.View,
                    ImageLayout = ImageLayout.ShaderReadOnlyOptimal
                };
            }

            // Each write points at its own stack entry. Vulkan reads these pointers only during
            // the UpdateDescriptorSets call, so stack memory is enough.
            var writes = stackalloc WriteDescriptorSet[14];
            for (uint binding = 0; binding < MapCount; binding++)
                writes[binding] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = descriptorSet,
                    DstBinding = binding,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    PImageInfo = imageInfos + binding
                };

            Graphics.Vulkan._vk!.UpdateDescriptorSets(Graphics.Vulkan._device, MapCount, writes, 0, null);
        }

        // The snapshot is recorded only after the descriptor work has succeeded.
        _diffuseMap = definition.DiffuseTexture;
        _roughnessMap = definition.RoughnessTexture;
        _normalMap = definition.NormalMap;
        _ambientOcclusionMap = definition.AmbientOcclusionTexture;
        _displacementMap = definition.DisplacementTexture;
        _alphaMap = definition.OpacityTexture;
        _metalnessMap = definition.Metalness;
        _diffuseResource = diffuse;
        _roughnessResource = roughness;
        _normalResource = normal;
        _ambientOcclusionResource = ambientOcclusion;
        _displacementResource = displacement;
        _alphaResource = alpha;
        _metalnessResource = metalness;
        _samplerKey = samplerKey;
        _normalGreenChannelInverted = definition.NormalMapGreenChannelInverted;
        Array.Copy(resolvedMaps, _resolvedMaps, _resolvedMaps.Length);
        Array.Copy(resolvedResources, _resolvedResources, _resolvedResources.Length);
        Array.Copy(bindlessTextureIndices, _bindlessTextureIndices, _bindlessTextureIndices.Length);
        _bindlessDescriptorEpoch = bindlessDescriptorEpoch;
        _bindlessBindingIdentity = bindlessBindingIdentity;
        _fixedSetIncludesMaterialSlots = fullFixedTextureSet;
        DescriptorSet = descriptorSet;
        DescriptorPool = descriptorPool;
        // An epoch of 0 marks "no fixed set", together with the default DescriptorSet.
        DescriptorEpoch = needsFixedDescriptor ? VulkanPipelineMaster.SharedDescriptorEpoch : 0;
        // For example, ready diffuse and normal maps with the green channel inverted give 1 | 4 |
        // 0x20 = 0x25.
        PbrMaterialFlags = availableMapFlags | (definition.NormalMapGreenChannelInverted ? 0x20u : 0u);
        // Here useBindless receives bindlessRequirementSatisfied, so a preserved bindless state
        // keeps the cached mask rather than pbrFlags.
        AvailableTextureMask = useBindless ? bindlessAvailableTextureMask : pbrFlags;
        return true;
    }

    /// <summary>
    /// Three modes: all 21 slots for bindless, the 14 fixed-set slots for a full fixed set,
    /// otherwise only the diffuse map in slot 0.
    /// </summary>
    private static IwTextureMap?[] CreateResolvedMapArray(
        IwMaterialDefinition definition,
        bool useBindless,
        bool fullFixedTextureSet)
    {
        var maps = new IwTextureMap?[21];
        if (useBindless)
        {
            for (int i = 0; i < maps.Length; i++)
                maps[i] = definition.GetTexture(GpuMaterialTextureSlots.ToMaterialSlot(i));
        }
        else if (fullFixedTextureSet)
        {
            foreach (var gpuSlot in MapGpuIndices)
                maps[gpuSlot] = definition.GetTexture(GpuMaterialTextureSlots.ToMaterialSlot(gpuSlot));
        }
        else
        {
            maps[0] = definition.DiffuseTexture;
        }

        return maps;
    }

    /// <summary>
    /// Equal only when both arrays have the same length and hold the same object, or null, at each
    /// index.
    /// </summary>
    private static bool ReferenceArraysEqual<T>(T?[] left, T?[] right) where T : class
    {
        if (left.Length != right.Length)
            return false;
        for (int i = 0; i < left.Length; i++)
        {
            if (!ReferenceEquals(left[i], right[i]))
                return false;
        }
        return true;
    }

    public void Dispose()
    {
        // A fast check without the lock; the recheck below under CacheGate makes sure only one
        // caller proceeds.
        if (_disposed)
            return;

        lock (CacheGate)
        {
            if (_disposed)
                return;
            _disposed = true;
            LiveDescriptors.Remove(this);
            // Like the texture cache, this removes only an entry that still refers to this
            // instance.
            if (Descriptors.TryGetValue(_owner, out var cached) && ReferenceEquals(cached, this))
                Descriptors.Remove(_owner);
        }

        // Only a descriptor that actually allocated a set hands it to deferred deletion.
        if (DescriptorSet.Handle != 0 && Graphics.Vulkan is not null)
            Graphics.Vulkan.DeferDeleteTextureDescriptor(DescriptorSet, DescriptorPool);

        // Zeroing the state makes IsValid false for any caller still holding this instance.
        DescriptorSet = default;
        DescriptorPool = default;
        DescriptorEpoch = 0;
        PbrMaterialFlags = 0;
        AvailableTextureMask = 0;
        Array.Clear(_resolvedMaps);
        Array.Clear(_resolvedResources);
        Array.Clear(_bindlessTextureIndices);
        _bindlessDescriptorEpoch = 0;
        _bindlessBindingIdentity = 0;
        _fixedSetIncludesMaterialSlots = false;

        GC.SuppressFinalize(this);
    }
}
