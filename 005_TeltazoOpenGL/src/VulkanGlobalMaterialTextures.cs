using System;
using System.Collections.Generic;
using System.Linq;
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL;

/// <summary>
/// Global bindless texture array addressed by the global material UBO.
/// Index zero is reserved for the dummy texture/dummy sampler and slots are
/// appended up to the GPU's advertised descriptor count.  If the final supported
/// slot is consumed, the existing descriptor array is compacted between frames:
/// the dummy descriptor is bound again at slot zero and stale material records
/// are deferred until no Vulkan command buffer cached in a mesh can reference
/// them. Lazy eviction (overwriting a no-longer-used slot) is deliberately not
/// implemented; the existing renderer has no per-frame reachability inventory
/// that would make that safe for RT acceleration structures or submitted frames.
/// </summary>
internal static class VulkanGlobalMaterialTextures
{
    private static readonly object SyncRoot = new object();
    private static readonly Dictionary<TextureKey, uint> TextureIndices = new Dictionary<TextureKey, uint>();
    private static readonly Dictionary<IndexTuple, ulong> BindingIdentities = new Dictionary<IndexTuple, ulong>();
    private static readonly HashSet<TextureKey> FrameTextureKeys = new HashSet<TextureKey>();

    /// <summary>
    /// Capacity 1 means only the dummy slot exists, which IsAvailable and GetOrCreateIndex treat as
    /// bindless being unavailable.
    /// </summary>
    private static uint _capacity = 1;
    /// <summary>
    /// Starts at 1 because element 0 always holds the dummy descriptor.
    /// </summary>
    private static uint _nextTextureIndex = 1;
    private static ulong _nextBindingIdentity = 1;
    /// <summary>
    /// Incremented on every Initialize, Reset and compaction so callers holding Epoch can detect
    /// that indices they cached are stale.
    /// </summary>
    private static ulong _epoch = 1;
    private static DescriptorSet _descriptorSet;
    private static ImageView _dummyImageView;
    private static Silk.NET.Vulkan.Sampler _dummySampler;
    private static bool _trackFrameUsage;
    private static bool _capacityFallbackOccurred;
    private static bool _capacityWarningWritten;

    internal static ulong Epoch
    {
        get { lock (SyncRoot) return _epoch; }
    }

    internal static DescriptorImageInfo[] CaptureForRayTracing(
        IReadOnlyCollection<uint> requiredIndices,
        DescriptorImageInfo fallback)
    {
        lock (SyncRoot)
        {
            // An empty request gives max 0, producing a one-element array that holds only the
            // fallback.
            uint max = requiredIndices.Count == 0 ? 0 : requiredIndices.Max();
            if (max >= _capacity)
                throw new InvalidOperationException("Invalid ray-tracing material texture slot.");
            // The array is sized to the highest requested index, for example indices {3, 7} give 8
            // entries with the unrequested ones left as fallback.
            DescriptorImageInfo[] infos = new DescriptorImageInfo[checked((int)max + 1)];
            Array.Fill(infos, fallback);
            var required = new HashSet<uint>(requiredIndices);
            // Index 0 is the dummy and is never in TextureIndices, so it is dropped here to keep
            // the missing-index check below from failing.
            required.Remove(0);
            foreach (KeyValuePair<TextureKey, uint> association in TextureIndices)
            {
                if (!required.Contains(association.Value))
                    continue;
                // Eager index reuse requires a true retirement protocol.  Any
                // future lifetime change must add that protocol here instead
                // of silently forwarding the new resource's Vulkan handles.
                var key = association.Key;
                // A resource that is no longer sampled-ready or has a new view no longer matches
                // the handle written to the descriptor, so capture fails instead of using a handle
                // that may be invalid.
                if (!key.Resource.IsSampledReady ||
                    key.Resource.Texture.View.Handle != key.ImageViewHandle)
                    throw new InvalidOperationException("A material texture changed during RT scene capture.");
                infos[association.Value] = new DescriptorImageInfo
                {
                    ImageView = new ImageView(key.ImageViewHandle),
                    Sampler = new Silk.NET.Vulkan.Sampler(key.SamplerHandle),
                    ImageLayout = ImageLayout.ShaderReadOnlyOptimal
                };
                required.Remove(association.Value);
            }
            // Any required index left over belongs to a texture cleared by a later compaction or
            // reset.
            if (required.Count != 0)
                throw new InvalidOperationException("A captured material texture is missing from the current epoch.");
            return infos;
        }
    }

    internal static bool IsAvailable
    {
        get
        {
            lock (SyncRoot)
                return Graphics.Vulkan?.SupportsBindlessMaterialTextures == true &&
                    _descriptorSet.Handle != 0 &&
                    _capacity > 1;
        }
    }

    internal static void Initialize(
        DescriptorSet descriptorSet,
        uint capacity,
        VulkanTextureInfo dummyTexture,
        Silk.NET.Vulkan.Sampler dummySampler)
    {
        // All argument checks run before the lock so that a bad call leaves the earlier state
        // unchanged.
        ArgumentNullException.ThrowIfNull(dummyTexture);
        if (!dummyTexture.IsSampledReady)
            throw new ArgumentException("The global material dummy texture is not sampled-ready.", nameof(dummyTexture));
        if (descriptorSet.Handle == 0)
            throw new ArgumentException("The global material descriptor set is invalid.", nameof(descriptorSet));
        if (capacity < 1)
            throw new ArgumentOutOfRangeException(nameof(capacity));

        lock (SyncRoot)
        {
            _descriptorSet = descriptorSet;
            _dummyImageView = dummyTexture.View;
            _dummySampler = dummySampler;
            _capacity = capacity;
            _nextTextureIndex = 1;
            _nextBindingIdentity = 1;
            _trackFrameUsage = false;
            _capacityFallbackOccurred = false;
            _capacityWarningWritten = false;
            TextureIndices.Clear();
            BindingIdentities.Clear();
            FrameTextureKeys.Clear();
            _epoch++;
            // Slot 0 is rewritten on every initialize, so index 0 always samples the dummy
            // texture.
            WriteDescriptorLocked(0, dummyTexture.View, dummySampler);
        }
    }

    /// <summary>Start tracking the exact unique texture set referenced by the imminent frame.</summary>
    internal static void BeginFrameUsageTracking()
    {
        var backend = Graphics.Vulkan;
        if (backend is null || !backend.IsFramePreparationSynchronized)
            throw new InvalidOperationException(
                "Global material texture tracking requires the pre-frame resource gate.");
        lock (SyncRoot)
        {
            // Clearing here is needed because the set collects keys only while _trackFrameUsage is
            // true.
            FrameTextureKeys.Clear();
            _trackFrameUsage = true;
        }
    }

    /// <summary>
    /// Finish this frame's usage tracking and compact immediately when the current
    /// frame exceeded the descriptor array.  The caller must invoke this after the
    /// frame has been declared and before drawable command buffers are cached.
    /// Returns true when a compaction epoch was committed.  If this returns false
    /// while frame tracking is active, the caller must roll back its pending texture
    /// declaration so no later command buffer can use a dummy fallback.
    /// </summary>
    internal static bool CompleteFrameUsageAndCompactIfNeeded()
    {
        var backend = Graphics.Vulkan;
        if (backend is null || !backend.IsFramePreparationSynchronized)
            throw new InvalidOperationException(
                "Global material texture compaction requires the pre-frame resource gate.");
        bool compacting;
        int frameUnique;
        uint capacity;
        bool overflowed;
        lock (SyncRoot)
        {
            _trackFrameUsage = false;
            frameUnique = FrameTextureKeys.Count;
            capacity = _capacity;
            overflowed = _capacityFallbackOccurred;
            // Compaction can only recover textures used by this frame.  A
            // set whose cardinality cannot fit after reserving dummy slot zero
            // would necessarily keep later texture slots replaced by dummy.
            compacting = overflowed && !((ulong)frameUnique + 1UL > capacity);
            FrameTextureKeys.Clear();
        }
        // Overflow that compaction cannot fix throws, so rendering never continues with textures
        // silently replaced by the dummy.
        if (overflowed && !compacting)
            throw new InvalidOperationException(
                $"The current frame requires {frameUnique} unique material " +
                $"texture/sampler pairs, but this Vulkan device supports only " +
                $"{Math.Max(0L, capacity - 1L)}. Rendering was stopped " +
                $"instead of silently replacing material textures with the dummy map.");
        if (!compacting)
            return false;

        // Waits for the GPU before rewriting descriptors, because submitted command buffers may
        // still read the old elements.
        backend.WaitForGpuIdle();
        lock (SyncRoot)
        {
            // Only elements 1 to _nextTextureIndex - 1 were ever written, so only that range is
            // reset to the dummy.
            WriteDummyRangeLocked(1, _nextTextureIndex - 1);
            TextureIndices.Clear();
            BindingIdentities.Clear();
            _nextTextureIndex = 1;
            _nextBindingIdentity = 1;
            _capacityFallbackOccurred = false;
            _capacityWarningWritten = false;
            _epoch++;
        }

        // The GPU is idle and the upcoming frame has not been submitted yet.
        // Restart index epochs before later surfaces build their material records.
        VulkanMaterialsBuffer.ResetCachedRecordsAfterGpuIdle();
        return true;
    }

    internal static uint GetOrCreateIndex(VulkanTextureMapResource? resource, Silk.NET.Vulkan.Sampler sampler)
    {
        // A missing or not-yet-ready resource maps to the dummy index 0 without taking the lock.
        if (resource is null || !resource.IsSampledReady)
            return 0;

        lock (SyncRoot)
        {
            if (Graphics.Vulkan?.SupportsBindlessMaterialTextures != true ||
                _descriptorSet.Handle == 0 ||
                _capacity <= 1)
                return 0;
            // The key includes the view and sampler handles, so the same resource with a different
            // view or sampler gets its own slot.
            var key = new TextureKey(resource, resource.Texture.View.Handle, sampler.Handle);
            // The key is recorded before the lookup, so textures that already have a slot still
            // count toward this frame's unique set.
            if (_trackFrameUsage)
                FrameTextureKeys.Add(key);
            if (TextureIndices.TryGetValue(key, out uint existing))
                return existing;
            // When the array is full, 0 is returned and overflow is flagged;
            // CompleteFrameUsageAndCompactIfNeeded then compacts or throws.
            if (_nextTextureIndex >= _capacity)
            {
                // Never leave an external image or sampler as the array fallback.
                // Mark the current frame as overflowed; its epilogue performs a
                // strict idle, dummy restoration and snapshot epoch before any
                // command buffer can be recorded.
                _capacityFallbackOccurred = true;
                if (!_capacityWarningWritten)
                {
                    _capacityWarningWritten = true;
                }
                return 0;
            }
            uint index = _nextTextureIndex++;
            WriteDescriptorLocked(index, resource.Texture.View, sampler);
            TextureIndices.Add(key, index);
            return index;
        }
    }

    /// <summary>
    /// An all-zero index tuple returns 0, so materials with no bindless textures share one
    /// identity.
    /// </summary>
    internal static ulong GetBindingIdentity(ReadOnlySpan<uint> indices)
    {
        bool hasTexture = false;
        foreach (uint value in indices)
            if (value != 0)
            {
                hasTexture = true;
                break;
            }
        if (!hasTexture)
            return 0;

        lock (SyncRoot)
        {
            // The span is copied into an array so the dictionary key does not depend on the
            // caller's buffer.
            IndexTuple tuple = new IndexTuple(indices);
            if (BindingIdentities.TryGetValue(tuple, out ulong identity))
                return identity;
            ulong next = _nextBindingIdentity++;
            BindingIdentities.Add(tuple, next);
            return next;
        }
    }

    internal static void Reset()
    {
        lock (SyncRoot)
        {
            _descriptorSet = default;
            _dummyImageView = default;
            _dummySampler = default;
            _capacity = 1;
            _nextTextureIndex = 1;
            _nextBindingIdentity = 1;
            _trackFrameUsage = false;
            _capacityFallbackOccurred = false;
            _capacityWarningWritten = false;
            TextureIndices.Clear();
            BindingIdentities.Clear();
            FrameTextureKeys.Clear();
            _epoch++;
        }
    }

    private readonly record struct TextureKey(
        VulkanTextureMapResource Resource,
        ulong ImageViewHandle,
        ulong SamplerHandle);

    private sealed class IndexTuple : IEquatable<IndexTuple>
    {
        internal IndexTuple(ReadOnlySpan<uint> values)
        {
            Values = values.ToArray();
        }

        private uint[] Values { get; }

        public bool Equals(IndexTuple? other)
            => other is not null && Values.AsSpan().SequenceEqual(other.Values);

        public override bool Equals(object? obj) => obj is IndexTuple tuple && Equals(tuple);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (uint value in Values)
                hash.Add(value);
            return hash.ToHashCode();
        }
    }

    private static unsafe void WriteDescriptorLocked(
        uint arrayElement,
        ImageView imageView,
        Silk.NET.Vulkan.Sampler sampler)
    {
        var backend = Graphics.Vulkan ?? throw new InvalidOperationException("Vulkan is not initialized.");
        var imageInfo = new DescriptorImageInfo
        {
            Sampler = sampler,
            ImageView = imageView,
            ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };
        var write = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = _descriptorSet,
            DstBinding = 2,
            DstArrayElement = arrayElement,
            DescriptorCount = 1,
            DescriptorType = DescriptorType.CombinedImageSampler,
            PImageInfo = &imageInfo
        };
        // Each descriptor update writes binding 2 one element at a time; this binding number must
        // match the descriptor set layout.
        backend._vk.UpdateDescriptorSets(backend._device, 1, &write, 0, null);
    }

    private static unsafe void WriteDummyRangeLocked(uint firstElement, uint descriptorCount)
    {
        // Guards against a zero-count write, which happens when compaction runs with no textures
        // allocated yet.
        if (descriptorCount == 0)
            return;
        var backend = Graphics.Vulkan ?? throw new InvalidOperationException("Vulkan is not initialized.");
        if (_dummyImageView.Handle == 0 || _dummySampler.Handle == 0)
            throw new InvalidOperationException("The global material dummy texture is invalid.");
        var infos = new DescriptorImageInfo[checked((int)descriptorCount)];
        for (int i = 0; i < infos.Length; i++)
        {
            infos[i] = new DescriptorImageInfo
            {
                Sampler = _dummySampler,
                ImageView = _dummyImageView,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal
            };
        }
        // The array is pinned because Vulkan reads the image infos through a raw pointer during
        // the call.
        fixed (DescriptorImageInfo* pInfos = infos)
        {
            var write = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = _descriptorSet,
                DstBinding = 2,
                DstArrayElement = firstElement,
                DescriptorCount = descriptorCount,
                DescriptorType = DescriptorType.CombinedImageSampler,
                PImageInfo = pInfos
            };
            backend._vk.UpdateDescriptorSets(backend._device, 1, &write, 0, null);
        }
    }
}
