using Silk.NET.Vulkan;
using System.Runtime.CompilerServices;

namespace Teltazo.OpenGL;

/// <summary>
/// Small VMA-style allocator for Silk.NET Vulkan.
///
/// Responsibilities:
/// - seleciona Vulkan memory type com base em MemoryRequirements + properties;
/// - mantém pools por memory type;
/// - cada DeviceMemory é um bloco com free-list/first-fit;
/// - aloca buffers e images com offset alinhado;
/// - suporta mapeamento persistente para memory types HOST_VISIBLE;
/// - limpa blocos totalmente vazios com TrimEmptyBlocks().
/// </summary>
public sealed class VulkanMemoryAllocator : IDisposable
{
#if DEBUG
    /// <summary>
    /// Debug builds record why the current trim runs, for inspection while it is under way.
    /// </summary>
    internal static class DiagnosticTelemetry
    {
        internal static string? TrimReason { get; private set; }

        internal static void SetTrimReason(string? reason) => TrimReason = reason;
    }

#endif
    private readonly Vk _vk;
    private readonly PhysicalDevice _physicalDevice;
    private readonly Device _device;
    private readonly PhysicalDeviceMemoryProperties _memoryProperties;

    private readonly Dictionary<uint, MemoryTypePool> _pools = new();
    private readonly object _sync = new();

    private ulong _releasedBytes;
    private readonly ulong _deviceLocalBlockSize;
    private readonly ulong _hostVisibleBlockSize;
    private readonly ulong _nonCoherentAtomSize;
    private bool _disposed;

    public VulkanMemoryAllocator(
        Vk vk,
        PhysicalDevice physicalDevice,
        Device device,
        ulong deviceLocalBlockSize = 256UL * 1024UL * 1024UL,
        ulong hostVisibleBlockSize = 64UL * 1024UL * 1024UL)
    {
        _vk = vk ?? throw new ArgumentNullException(nameof(vk));
        _physicalDevice = physicalDevice;
        _device = device;
        _deviceLocalBlockSize = deviceLocalBlockSize;
        _hostVisibleBlockSize = hostVisibleBlockSize;

        _vk.GetPhysicalDeviceMemoryProperties(
            _physicalDevice,
            out PhysicalDeviceMemoryProperties properties);

        _memoryProperties = properties;

        _vk.GetPhysicalDeviceProperties(
            _physicalDevice,
            out PhysicalDeviceProperties deviceProperties);

        _nonCoherentAtomSize = deviceProperties.Limits.NonCoherentAtomSize;
    }

    /// <summary>
    /// Aloca memória para requisitos arbitrários.
    /// </summary>
    public VulkanMemoryAllocation Allocate(
        MemoryRequirements requirements,
        MemoryPropertyFlags requiredProperties,
        MemoryPropertyFlags preferredProperties = 0,
        bool persistentMap = false)
    {
        ThrowIfDisposed();

        uint memoryTypeIndex = FindMemoryType(
            requirements.MemoryTypeBits,
            requiredProperties,
            preferredProperties);

        return Allocate(
            requirements.Size,
            requirements.Alignment,
            memoryTypeIndex,
            persistentMap);
    }

    public unsafe VulkanMemoryAllocation AllocateForBuffer(
        Silk.NET.Vulkan.Buffer buffer,
        MemoryPropertyFlags requiredProperties,
        MemoryPropertyFlags preferredProperties = 0,
        bool persistentMap = false)
    {
        ThrowIfDisposed();

        _vk.GetBufferMemoryRequirements(_device, buffer, out MemoryRequirements requirements);

        return Allocate(
            requirements,
            requiredProperties,
            preferredProperties,
            persistentMap);
    }

    /// <summary>
    /// Aloca e binda memória em um VkBuffer.
    /// </summary>
    public VulkanMemoryAllocation AllocateAndBindBuffer(
        Silk.NET.Vulkan.Buffer buffer,
        MemoryPropertyFlags requiredProperties,
        MemoryPropertyFlags preferredProperties = 0,
        bool persistentMap = false)
    {
        VulkanMemoryAllocation allocation = AllocateForBuffer(
            buffer,
            requiredProperties,
            preferredProperties,
            persistentMap);

        Result result = _vk.BindBufferMemory(
            _device,
            buffer,
            allocation.Memory,
            allocation.Offset);

        if (result != Result.Success)
        {
            // If the bind fails, the piece goes back to its block before the exception is thrown,
            // so the failed bind does not leave used bytes behind.
            Free(allocation);
            throw new VulkanException($"vkBindBufferMemory failed: {result}", result);
        }

        return allocation;
    }

    public unsafe VulkanMemoryAllocation AllocateForImage(
        Silk.NET.Vulkan.Image image,
        MemoryPropertyFlags requiredProperties,
        MemoryPropertyFlags preferredProperties = 0,
        bool persistentMap = false)
    {
        ThrowIfDisposed();

        _vk.GetImageMemoryRequirements(_device, image, out MemoryRequirements requirements);

        return Allocate(
            requirements,
            requiredProperties,
            preferredProperties,
            persistentMap);
    }

    /// <summary>
    /// Aloca e binda memória em um VkImage.
    /// </summary>
    public VulkanMemoryAllocation AllocateAndBindImage(
        Silk.NET.Vulkan.Image image,
        MemoryPropertyFlags requiredProperties,
        MemoryPropertyFlags preferredProperties = 0,
        bool persistentMap = false)
    {
        VulkanMemoryAllocation allocation = AllocateForImage(
            image,
            requiredProperties,
            preferredProperties,
            persistentMap);

        Result result = _vk.BindImageMemory(
            _device,
            image,
            allocation.Memory,
            allocation.Offset);

        if (result != Result.Success)
        {
            Free(allocation);
            throw new VulkanException($"vkBindImageMemory failed: {result}", result);
        }

        return allocation;
    }

    public void Free(VulkanMemoryAllocation allocation)
    {
        // Passing a default allocation is a no-op. Such an allocation has a null Block, so there
        // is no block to return it to.
        if (!allocation.IsValid)
            return;

        lock (_sync)
        {
            ThrowIfDisposed();
            // Free runs under _sync and after the disposed check, because the block's free list is
            // shared with allocations on other threads.
            allocation.Block.Free(allocation.Offset, allocation.Size);
        }
    }

    /// <summary>
    /// Libera blocos completamente vazios de memória device.
    /// </summary>
    internal ulong TrimEmptyBlocks()
    {
        lock (_sync)
        {
            ThrowIfDisposed();

            ulong releasedNow = 0;

            foreach (MemoryTypePool pool in _pools.Values)
                releasedNow += pool.TrimEmptyBlocks();

            // The running total counts every byte released over the allocator's lifetime. The
            // pools themselves report 0 as their released bytes.
            _releasedBytes += releasedNow;

            return releasedNow;
        }
    }

    internal VulkanAllocatorStatistics GetStatistics()
    {
        lock (_sync)
        {
            int blockCount = 0;
            long allocationCount = 0;
            ulong reserved = 0;
            ulong used = 0;
            ulong empty = 0;

            foreach (MemoryTypePool pool in _pools.Values)
            {
                VulkanAllocatorStatistics poolStatistics = pool.GetStatistics();

                blockCount += poolStatistics.BlockCount;
                allocationCount += poolStatistics.AllocationCount;
                reserved += poolStatistics.ReservedBytes;
                used += poolStatistics.UsedBytes;
                empty += poolStatistics.EmptyBlockBytes;
            }

            return new VulkanAllocatorStatistics(
                blockCount,
                allocationCount,
                reserved,
                used,
                empty,
                _releasedBytes);
        }
    }


    /// <summary>
    /// Seleciona tipo de memória Vulkan.
    /// Escolhe o tipo compatível que satisfaz requiredProperties e maximiza match de preferred.
    /// </summary>
    public uint FindMemoryType(
        uint memoryTypeBits,
        MemoryPropertyFlags requiredProperties,
        MemoryPropertyFlags preferredProperties = 0)
    {
        ThrowIfDisposed();

        int bestScore = -1;
        uint bestIndex = uint.MaxValue;

        for (uint i = 0; i < _memoryProperties.MemoryTypeCount; i++)
        {
            // MemoryTypeCount is at most 32 in Vulkan, so shifting a 1 by i stays within the
            // 32-bit mask.
            uint typeBit = 1u << (int)i;

            if ((memoryTypeBits & typeBit) == 0)
                continue;

            MemoryPropertyFlags flags = _memoryProperties.MemoryTypes[(int)i].PropertyFlags;

            if ((flags & requiredProperties) != requiredProperties)
                continue;

            // The score is the number of preferred flags the type has. Ties keep the lowest index,
            // because only a strictly higher score replaces the best. Example: with preferred =
            // HostCoherent|HostCached, a type that has both scores 2 and wins over a type that has
            // only one of them.
            int score = CountBits((uint)(flags & preferredProperties));

            if (score > bestScore)
            {
                bestScore = score;
                bestIndex = i;
            }
        }

        // uint.MaxValue marks that no type was found. It cannot be a real index, because there are
        // at most 32 memory types.
        if (bestIndex == uint.MaxValue)
        {
            throw new VulkanException(
                "Unable to find Vulkan memory type. " +
                $"memoryTypeBits=0x{memoryTypeBits:X8}, " +
                $"required={requiredProperties}, " +
                $"preferred={preferredProperties}");
        }

        return bestIndex;
    }

    public unsafe void Flush(
        VulkanMemoryAllocation allocation,
        ulong offset = 0,
        ulong size = ulong.MaxValue)
    {
        ThrowIfDisposed();

        if (!allocation.IsValid)
            throw new ArgumentException("Invalid allocation.", nameof(allocation));

        // The offset is relative to the allocation and is turned into an offset within the whole
        // DeviceMemory. The default size of ulong.MaxValue is passed through unchanged and equals
        // VK_WHOLE_SIZE, which reaches to the end of the whole memory object, not just this
        // allocation.
        ulong flushStart = allocation.Offset + offset;
        ulong flushOffset = flushStart - flushStart % _nonCoherentAtomSize;
        ulong flushSize = AlignRangeSize(allocation, flushStart, flushOffset, size);

        MappedMemoryRange range = new()
        {
            SType = StructureType.MappedMemoryRange,
            Memory = allocation.Memory,
            Offset = flushOffset,
            Size = flushSize
        };

        Result result = _vk.FlushMappedMemoryRanges(_device, 1, &range);

        if (result != Result.Success)
            throw new VulkanException($"vkFlushMappedMemoryRanges failed: {result}", result);
    }

    public unsafe void Invalidate(
        VulkanMemoryAllocation allocation,
        ulong offset = 0,
        ulong size = ulong.MaxValue)
    {
        ThrowIfDisposed();

        if (!allocation.IsValid)
            throw new ArgumentException("Invalid allocation.", nameof(allocation));

        ulong invalidateStart = allocation.Offset + offset;
        ulong invalidateOffset = invalidateStart - invalidateStart % _nonCoherentAtomSize;
        ulong invalidateSize = AlignRangeSize(allocation, invalidateStart, invalidateOffset, size);

        MappedMemoryRange range = new()
        {
            SType = StructureType.MappedMemoryRange,
            Memory = allocation.Memory,
            Offset = invalidateOffset,
            Size = invalidateSize
        };

        Result result = _vk.InvalidateMappedMemoryRanges(_device, 1, &range);

        if (result != Result.Success)
            throw new VulkanException($"vkInvalidateMappedMemoryRanges failed: {result}", result);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            foreach (MemoryTypePool pool in _pools.Values)
                pool.Dispose();

            _pools.Clear();
            _disposed = true;
        }
    }

    private VulkanMemoryAllocation Allocate(
        ulong size,
        ulong alignment,
        uint memoryTypeIndex,
        bool persistentMap)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            return AllocateCore(size, alignment, memoryTypeIndex, persistentMap);
        }
    }

    private VulkanMemoryAllocation AllocateCore(
        ulong size,
        ulong alignment,
        uint memoryTypeIndex,
        bool persistentMap)
    {
        // A zero-size piece would have no extent and could not be told apart from free space, so
        // it is rejected. An alignment of 0 is treated as no alignment.
        if (size == 0)
            throw new ArgumentOutOfRangeException(nameof(size));

        if (alignment == 0)
            alignment = 1;

        // Pools are created lazily, one per memory type index, the first time that type is used.
        // This runs under _sync, which the calling Allocate holds.
        if (!_pools.TryGetValue(memoryTypeIndex, out MemoryTypePool? pool))
        {
            MemoryPropertyFlags properties =
                _memoryProperties.MemoryTypes[(int)memoryTypeIndex].PropertyFlags;

            // Memory that is only device-local uses the larger block size. Any type that is
            // host-visible, including device-local host-visible memory, uses the host-visible
            // size.
            ulong defaultBlockSize =
                properties.HasFlag(MemoryPropertyFlags.DeviceLocalBit) &&
                !properties.HasFlag(MemoryPropertyFlags.HostVisibleBit)
                    ? _deviceLocalBlockSize
                    : _hostVisibleBlockSize;

            pool = new MemoryTypePool(
                _vk,
                _device,
                memoryTypeIndex,
                properties,
                defaultBlockSize);

            _pools.Add(memoryTypeIndex, pool);
        }

        return pool.Allocate(size, alignment, persistentMap);
    }

    private static int CountBits(uint value)
    {
        int count = 0;

        while (value != 0)
        {
            count += (int)(value & 1);
            value >>= 1;
        }

        return count;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(VulkanMemoryAllocator));
    }

    private ulong AlignRangeSize(
        VulkanMemoryAllocation allocation,
        ulong start,
        ulong alignedStart,
        ulong size)
    {
        if (size == ulong.MaxValue)
            return size;

        ulong end = AlignUp(start + size, _nonCoherentAtomSize);

        return end >= allocation.Block.Size
            ? allocation.Block.Size - alignedStart
            : end - alignedStart;
    }

    private static ulong AlignUp(ulong value, ulong alignment)
    {
        if (alignment <= 1)
            return value;

        ulong remainder = value % alignment;

        if (remainder == 0)
            return value;

        // value + alignment - remainder rounds up to the next multiple. Example: AlignUp(100, 256)
        // = 100 + 256 - 100 = 256. The checked context throws on overflow instead of wrapping to a
        // small offset.
        return checked(value + alignment - remainder);
    }

    private sealed class MemoryTypePool : IDisposable
    {
        private readonly Vk _vk;
        private readonly Device _device;
        private readonly uint _memoryTypeIndex;
        private readonly MemoryPropertyFlags _properties;
        private readonly ulong _defaultBlockSize;
        private readonly List<MemoryBlock> _blocks = new();

        public MemoryTypePool(
            Vk vk,
            Device device,
            uint memoryTypeIndex,
            MemoryPropertyFlags properties,
            ulong defaultBlockSize)
        {
            _vk = vk;
            _device = device;
            _memoryTypeIndex = memoryTypeIndex;
            _properties = properties;
            _defaultBlockSize = defaultBlockSize;
        }

        public VulkanMemoryAllocation Allocate(
            ulong size,
            ulong alignment,
            bool persistentMap)
        {
            bool hostVisible = _properties.HasFlag(MemoryPropertyFlags.HostVisibleBit);

            if (persistentMap && !hostVisible)
                throw new VulkanException("Persistent mapping requested for a memory type that is not HOST_VISIBLE.");

            // A persistent-map request skips unmapped blocks, because a piece taken from one would
            // have no MappedPointer. A request without persistent mapping may still land in a
            // mapped block.
            foreach (MemoryBlock block in _blocks)
            {
                if (persistentMap && !block.IsMapped)
                    continue;

                if (block.TryAllocate(size, alignment, out VulkanMemoryAllocation allocation))
                    return allocation;
            }

            // A request larger than the default block size gets a dedicated block rounded up to
            // its alignment. The new block starts at offset 0, which is aligned for any alignment,
            // so the allocation that follows should always fit.
            ulong blockSize = Math.Max(
                _defaultBlockSize,
                AlignUp(size, alignment));

            MemoryBlock newBlock = new(
                _vk,
                _device,
                _memoryTypeIndex,
                blockSize,
                persistentMap);

            // The block is added before TryAllocate. If that call fails, the block stays in the
            // pool and is reclaimed later by TrimEmptyBlocks.
            _blocks.Add(newBlock);

            if (!newBlock.TryAllocate(size, alignment, out VulkanMemoryAllocation newAllocation))
                throw new VulkanException("Internal Vulkan allocator error: newly created memory block could not satisfy allocation.");

            return newAllocation;
        }

        internal ulong TrimEmptyBlocks()
        {
            ulong released = 0;

            // The loop walks backwards so that RemoveAt(i) does not shift the blocks that are
            // still to be visited. Size is read after Dispose, which is valid because Dispose does
            // not change Size.
            for (int i = _blocks.Count - 1; i >= 0; i--)
            {
                MemoryBlock block = _blocks[i];

                if (!block.IsEmpty)
                    continue;

                block.Dispose();
                _blocks.RemoveAt(i);
                released += block.Size;
            }

            return released;
        }

        internal VulkanAllocatorStatistics GetStatistics()
        {
            long allocationCount = 0;
            ulong reserved = 0;
            ulong used = 0;
            ulong empty = 0;

            foreach (MemoryBlock block in _blocks)
            {
                allocationCount += block.AllocationCount;
                reserved += block.Size;
                used += block.UsedBytes;

                if (block.IsEmpty)
                    empty += block.Size;
            }

            return new VulkanAllocatorStatistics(
                _blocks.Count,
                allocationCount,
                reserved,
                used,
                empty,
                0);
        }

        public void Dispose()
        {
            foreach (MemoryBlock block in _blocks)
                block.Dispose();

            _blocks.Clear();
        }
    }

    internal sealed unsafe class MemoryBlock : IDisposable
    {
        private readonly Vk _vk;
        private readonly Device _device;

        private readonly List<FreeRange> _freeRanges = new();
        private bool _disposed;

        public DeviceMemory Memory { get; }
        public ulong Size { get; }
        internal long AllocationCount { get; private set; }
        internal ulong UsedBytes { get; private set; }
        /// <summary>
        /// A block counts as empty only when it is live and its free list is exactly one range
        /// covering the whole block. This is only true after every piece has been freed and merged.
        /// </summary>
        internal bool IsEmpty =>
            !_disposed &&
            AllocationCount == 0 &&
            UsedBytes == 0 &&
            _freeRanges.Count == 1 &&
            _freeRanges[0].Offset == 0 &&
            _freeRanges[0].Size == Size;
        public void* MappedBase { get; private set; }
        public bool IsMapped => MappedBase != null;

        public MemoryBlock(
            Vk vk,
            Device device,
            uint memoryTypeIndex,
            ulong size,
            bool persistentMap)
        {
            _vk = vk;
            _device = device;
            Size = size;

            MemoryAllocateInfo allocateInfo = new()
            {
                SType = StructureType.MemoryAllocateInfo,
                AllocationSize = size,
                MemoryTypeIndex = memoryTypeIndex
            };

            DeviceMemory memory;
            Result result = _vk.AllocateMemory(device, &allocateInfo, null, &memory);

            if (result != Result.Success)
                throw new VulkanException($"vkAllocateMemory failed for {size:N0} bytes: {result}", result);

            Memory = memory;

            if (persistentMap)
            {
                void* mapped;

                result = _vk.MapMemory(
                    device,
                    memory,
                    0,
                    size,
                    0,
                    &mapped);

                if (result != Result.Success)
                {
                    // If mapping fails, the fresh memory is freed here, because the constructor
                    // throws and no caller will ever receive this block to dispose it.
                    _vk.FreeMemory(device, memory, null);
                    throw new VulkanException($"vkMapMemory failed: {result}", result);
                }

                MappedBase = mapped;
            }

            _freeRanges.Add(new FreeRange(0, size));
        }

        public bool TryAllocate(
            ulong size,
            ulong alignment,
            out VulkanMemoryAllocation allocation)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(MemoryBlock));

            // First-fit: usa o primeiro free range que comporta offset alinhado + size.
            for (int i = 0; i < _freeRanges.Count; i++)
            {
                FreeRange range = _freeRanges[i];

                // The free range is first rounded up to the requested alignment, and the gap this
                // creates stays in the free list as its own range. Example: a range at offset 100
                // with size 400 and alignment 256 gives alignedOffset 256 and paddingBefore 156. A
                // 200-byte request fits (156 + 200 <= 400), which leaves [100,256) free before it
                // and [456,500) free after it.
                ulong alignedOffset = AlignUp(range.Offset, alignment);
                ulong paddingBefore = alignedOffset - range.Offset;

                // This check runs before the sum below. When the padding alone is larger than the
                // range, adding size could overflow, so rejecting here keeps the second comparison
                // from wrapping.
                if (paddingBefore > range.Size)
                    continue;

                if (paddingBefore + size > range.Size)
                    continue;

                ulong leftoverBefore = paddingBefore;
                ulong allocationEnd = alignedOffset + size;
                ulong rangeEnd = range.Offset + range.Size;
                ulong leftoverAfter = rangeEnd - allocationEnd;

                // The range is replaced in place by its leftovers, before and then after, so
                // _freeRanges stays sorted by offset. Free and MergeFreeRanges depend on that
                // order.
                _freeRanges.RemoveAt(i);

                int insertIndex = i;

                if (leftoverBefore > 0)
                    _freeRanges.Insert(insertIndex++, new FreeRange(range.Offset, leftoverBefore));

                if (leftoverAfter > 0)
                    _freeRanges.Insert(insertIndex, new FreeRange(allocationEnd, leftoverAfter));

                byte* mappedPointer = null;

                if (MappedBase != null)
                    mappedPointer = (byte*)MappedBase + (nint)alignedOffset;

                allocation = new VulkanMemoryAllocation(
                    this,
                    Memory,
                    alignedOffset,
                    size,
                    mappedPointer);

                AllocationCount++;
                UsedBytes += size;

                return true;
            }

            allocation = default;
            return false;
        }

        public void Free(ulong offset, ulong size)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(MemoryBlock));

            if (size == 0)
                return;

            if (offset > Size || size > Size - offset)
                throw new ArgumentOutOfRangeException(nameof(offset), "Allocation lies outside memory block.");

            FreeRange freedRange = new(offset, size);

            int insertIndex = 0;

            // This finds the first free range whose offset is not below the freed offset. The
            // overlap check and the insert both depend on _freeRanges being sorted by ascending
            // offset.
            while (insertIndex < _freeRanges.Count &&
                   _freeRanges[insertIndex].Offset < offset)
            {
                insertIndex++;
            }

            // Double-free / overlapping guard.
            if (AllocationCount <= 0 ||
                size > UsedBytes ||
                (insertIndex > 0 &&
                 _freeRanges[insertIndex - 1].Offset + _freeRanges[insertIndex - 1].Size > offset) ||
                (insertIndex < _freeRanges.Count &&
                 offset + size > _freeRanges[insertIndex].Offset))
            {
                throw new InvalidOperationException("Allocation overlaps free memory or was already returned.");
            }

            _freeRanges.Insert(insertIndex, freedRange);
            MergeFreeRanges();

            AllocationCount--;
            UsedBytes -= size;
        }

        private void MergeFreeRanges()
        {
            if (_freeRanges.Count <= 1)
                return;

            int i = 0;

            // Adjacent ranges (currentEnd == next.Offset) are joined as well, so a block whose
            // pieces have all been freed collapses back to a single range [0, Size). IsEmpty
            // depends on that. i only advances when no merge happened, so a merged range is tested
            // again against its new neighbour.
            while (i < _freeRanges.Count - 1)
            {
                FreeRange current = _freeRanges[i];
                FreeRange next = _freeRanges[i + 1];

                ulong currentEnd = current.Offset + current.Size;

                if (currentEnd >= next.Offset)
                {
                    ulong end = Math.Max(currentEnd, next.Offset + next.Size);

                    _freeRanges[i] = new FreeRange(
                        current.Offset,
                        end - current.Offset);

                    _freeRanges.RemoveAt(i + 1);
                }
                else
                {
                    i++;
                }
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Unmapping must come before FreeMemory. Any MappedPointer obtained from this block is
            // invalid after Dispose.
            if (MappedBase != null)
            {
                _vk.UnmapMemory(_device, Memory);
                MappedBase = null;
            }

            _vk.FreeMemory(_device, Memory, null);

            _freeRanges.Clear();
            _disposed = true;
        }
    }

    private readonly struct FreeRange
    {
        public readonly ulong Offset;
        public readonly ulong Size;

        public FreeRange(ulong offset, ulong size)
        {
            Offset = offset;
            Size = size;
        }
    }
}

internal readonly record struct VulkanAllocatorStatistics(
    int BlockCount,
    long AllocationCount,
    ulong ReservedBytes,
    ulong UsedBytes,
    ulong EmptyBlockBytes,
    ulong ReleasedBytes)
{
    /// <summary>
    /// This counts reserved bytes not currently in use, including alignment padding. Used bytes
    /// never exceed reserved bytes, so the subtraction does not underflow.
    /// </summary>
    internal ulong FreeBytes => ReservedBytes - UsedBytes;
}

public readonly struct VulkanMemoryAllocation
{
    internal readonly VulkanMemoryAllocator.MemoryBlock Block;

    public readonly DeviceMemory Memory;
    public readonly ulong Offset;
    public readonly ulong Size;
    /// <summary>
    /// Pointer já com offset aplicado.
    /// </summary>
    public readonly unsafe byte* MappedPointer;

    internal unsafe VulkanMemoryAllocation(
        VulkanMemoryAllocator.MemoryBlock block,
        DeviceMemory memory,
        ulong offset,
        ulong size,
        byte* mappedPointer)
    {
        Block = block;
        Memory = memory;
        Offset = offset;
        Size = size;
        MappedPointer = mappedPointer;
    }

    /// <summary>
    /// A default instance has a null Block and a zero memory handle, so it reports itself as
    /// invalid.
    /// </summary>
    public bool IsValid => Block != null && Memory.Handle != 0;
    public unsafe bool IsMapped => MappedPointer != null;
}

public sealed class VulkanException : Exception
{
    public Result? Result { get; }

    public VulkanException(string message)
        : base(message)
    {
    }

    public VulkanException(string message, Result result)
        : base(message)
    {
        Result = result;
    }
}
