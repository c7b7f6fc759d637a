/*
 * Keeps a running account of Vulkan device memory allocations so live usage can be reported per
 * heap. Record is called with each allocated DeviceMemory and its memory type, which it maps to a
 * heap, and Release is called with each freed one. Both key on the raw handle in a concurrent
 * dictionary and adjust per-heap counts and byte totals with Interlocked operations.
 * PrintCurrentAllocatedMemory reads a snapshot of the dictionary plus the heap totals and writes a
 * report to the console.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using Silk.NET.Vulkan;

public sealed class VulkanHeapTracker
{
    private readonly PhysicalDeviceMemoryProperties _memProps;
    /// <summary>
    /// Sequence number stored with each allocation and increased once per Record call, so a higher
    /// value means it was recorded later.
    /// </summary>
    private int counter;

    private readonly ConcurrentDictionary<ulong, AllocationInfo> _live = new();

    /// <summary>
    /// Sized 16, the Vulkan limit on memory heaps, and indexed by heap index.
    /// </summary>
    private readonly long[] _heapAllocCount = new long[16];
    private readonly long[] _heapAllocBytes = new long[16];

    public VulkanHeapTracker(PhysicalDeviceMemoryProperties memProps)
    {
        _memProps = memProps;
    }

    /// <summary>
    /// 1 MiB is 1,048,576 bytes; for example, 268,435,456 bytes gives 256.0.
    /// </summary>
    private static double ToMiB(ulong bytes) => bytes / (1024.0 * 1024.0);

    /// <summary>
    /// The summary is built into a local StringBuilder and written to the console.
    /// </summary>
    public void PrintCurrentAllocatedMemory(bool includeAllocationList = false, int maxAllocationsToList = 50)
    {
        // Snapshot to avoid holding the dictionary while doing string formatting.
        var snapshot = _live.Values.ToArray();

        ulong totalAllocatedBytes = 0;
        // The total comes from the snapshot, while the per-heap lines read the Interlocked
        // counters, so the two can differ if allocations change in between.
        foreach (var a in snapshot)
            totalAllocatedBytes += a.SizeBytes;

        var sb = new StringBuilder();
        sb.AppendLine("=== VulkanHeapTracker: Current Allocated Memory ===");
        sb.AppendLine($"Live VkDeviceMemory allocations: {snapshot.Length}");
        sb.AppendLine($"Total allocated: {ToMiB(totalAllocatedBytes):F1} MiB ({totalAllocatedBytes} bytes)");
        sb.AppendLine();

        // Per-heap summary
        uint heapCount = _memProps.MemoryHeapCount;
        for (uint h = 0; h < heapCount; h++)
        {
            var heap = _memProps.MemoryHeaps[(int)h];
            var (count, bytes) = GetHeapStats(h);

            sb.AppendLine(
                $"Heap {h}: " +
                $"allocs={count}, " +
                $"bytes={ToMiB(bytes):F1} MiB, " +
                $"heapSize={ToMiB(heap.Size):F0} MiB, " +
                $"heapFlags={heap.Flags}");
        }

        // Optional: list the live allocations, most recent first
        if (includeAllocationList)
        {
            sb.AppendLine();
            sb.AppendLine($"--- Top {maxAllocationsToList} allocations (largest first) ---");

            // Sorted by Counter, the Record sequence number; Math.Max turns a negative limit into
            // an empty list.
            foreach (var a in snapshot
                         .OrderByDescending(x => x.Counter)
                         .Take(Math.Max(0, maxAllocationsToList)))
            {
                sb.AppendLine(
                    $"heap={a.HeapIndex}, count={a.Counter}, type={a.MemoryTypeIndex}, size={a.SizeBytes} Bytes, mem=0x{a.MemoryHandle:X}, label={a.Label ?? "<none>"}");
            }
        }

        Console.Write(sb.ToString());
    }

    /// <summary>
    /// The heap is found through the memory type's HeapIndex. A handle that is already present is
    /// not counted again; the full list (up to 1000 entries) is printed instead and the totals stay
    /// unchanged.
    /// </summary>
    public void Record(DeviceMemory memory, uint memoryTypeIndex, ulong sizeBytes, string? label = null)
    {
        uint heapIndex = _memProps.MemoryTypes[(int)memoryTypeIndex].HeapIndex;

        var info = new AllocationInfo
        {
            MemoryHandle = memory.Handle,
            MemoryTypeIndex = memoryTypeIndex,
            HeapIndex = heapIndex,
            SizeBytes = sizeBytes,
            Label = label,
            Counter = counter
        };
        counter += 1;
        
        // Attempt to insert. If already present, dump the current allocations.
        if (_live.TryAdd(memory.Handle, info))
        {
            Interlocked.Increment(ref _heapAllocCount[heapIndex]);
            Interlocked.Add(ref _heapAllocBytes[heapIndex], (long)sizeBytes);
        }
        else
        {
            PrintCurrentAllocatedMemory(true, 1000);
        }
    }

    public void Release(DeviceMemory memory)
    {
        // An unknown or already released handle is ignored, so a second Release of the same handle
        // leaves the totals unchanged.
        if (_live.TryRemove(memory.Handle, out var info))
        {
            Interlocked.Decrement(ref _heapAllocCount[info.HeapIndex]);
            Interlocked.Add(ref _heapAllocBytes[info.HeapIndex],-(long)info.SizeBytes);
        }
    }

    public (long Count, ulong Bytes) GetHeapStats(uint heapIndex)
    {
        long count = Interlocked.Read(ref _heapAllocCount[(int)heapIndex]);
        long bytes = Interlocked.Read(ref _heapAllocBytes[(int)heapIndex]);
        // Interlocked.Read gives an untorn 64-bit read even on 32-bit platforms; unchecked keeps
        // the cast to ulong from throwing if the signed total is negative.
        return (count, unchecked((ulong)bytes));
    }
    
    
    private struct AllocationInfo
    {
        public ulong MemoryHandle;
        public uint MemoryTypeIndex;
        public uint HeapIndex;
        public ulong SizeBytes;
        public string? Label;
        public int Counter;
    }
}
