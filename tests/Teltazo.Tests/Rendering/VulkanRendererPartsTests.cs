using Silk.NET.Vulkan;
using Teltazo.OpenGL;
using Xunit;

namespace Teltazo.Tests.Rendering;

/// <summary>
/// Parts of 005's Vulkan renderer that work without a GPU: its shader colours and its record of
/// device-memory allocations.
/// </summary>
public sealed class VulkanRendererPartsTests
{
    [Fact]
    public void ScalingAnOpaqueColourDimsItAndKeepsItOpaque()
    {
        ColorVector4f dimmed = new ColorVector4f(1f, 0.4f, 0f, 1f).Scale(0.5f);

        Assert.Equal((0.5f, 0.2f, 0f, 1f), (dimmed.R, dimmed.G, dimmed.B, dimmed.A));
    }

    [Fact]
    public void RecordingATrackedAllocationAgainPrintsTheLiveAllocations()
    {
        var memory = new PhysicalDeviceMemoryProperties { MemoryTypeCount = 1, MemoryHeapCount = 1 };
        memory.MemoryHeaps[0] = new MemoryHeap(256UL << 20, MemoryHeapFlags.DeviceLocalBit);
        memory.MemoryTypes[0] = new MemoryType(MemoryPropertyFlags.DeviceLocalBit, 0);
        var tracker = new VulkanHeapTracker(memory);
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            tracker.Record(new DeviceMemory(0x10), 0, 3UL << 20, "mesh");
            tracker.Record(new DeviceMemory(0x10), 0, 3UL << 20, "mesh");
        }
        finally
        {
            Console.SetOut(console);
        }

        // One allocation of 3 MiB on heap 0 is live; the repeat is not counted.
        Assert.Contains("Live VkDeviceMemory allocations: 1", output.ToString());
        Assert.Contains("Heap 0: allocs=1,", output.ToString());
        Assert.Contains("size=3145728 Bytes, mem=0x10, label=mesh", output.ToString());
    }
}
