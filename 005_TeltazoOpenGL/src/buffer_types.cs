/*
 * Declares the CPU-side layouts of vertex and per-primitive data sent to shaders, along with
 * holders for Vulkan buffers, descriptor sets and textures. Each holder's Dispose passes itself to
 * a Graphics.Vulkan method to delete or defer-delete its resources. Field order in the vertex and
 * record structs sets their memory layout.
 */
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL;

/// <summary>
/// GPU vertex types matching GLSL layouts precisely
/// </summary>
public struct VertexPNUVId(SolidsSharp.Core.IwVector3f pos, SolidsSharp.Core.IwVector3f norm, SolidsSharp.Core.IwVector3f uv)
{
    public SolidsSharp.Core.IwVector3f Position = pos;
    public SolidsSharp.Core.IwVector3f Normal = norm;
    public SolidsSharp.Core.IwVector3f UV = uv;
}


/// <summary>
/// Owns a buffer of PrimitiveRecord entries with its allocation and descriptor set; Dispose passes
/// it to Graphics.Vulkan.DeletePrimitiveRecordBuffer.
/// </summary>
public struct PrimitiveRecordBufferInfo : IDisposable
{
    public Silk.NET.Vulkan.Buffer Buffer;
    public VulkanMemoryAllocation Allocation;
    /// <summary>
    /// Derived from Allocation rather than stored, so it always matches the allocation.
    /// </summary>
    public DeviceMemory Memory => Allocation.Memory;
    public ulong SizeBytes;
    public DescriptorSet DescriptorSet;
    public DescriptorPool DescriptorPool;
    public ulong DescriptorEpoch;
    public void Dispose() { Graphics.Vulkan.DeletePrimitiveRecordBuffer(this); GC.SuppressFinalize(this); }
}


public struct VertexPNId(SolidsSharp.Core.IwVector3f pos, SolidsSharp.Core.IwVector3f norm)
{
    public SolidsSharp.Core.IwVector3f Position = pos;
    public SolidsSharp.Core.IwVector3f Normal = norm;
}
public struct Vertex4PId(SolidsSharp.Core.IwVector4f pos)
{
    public SolidsSharp.Core.IwVector4f Position= pos;
}

public struct VertexPId(SolidsSharp.Core.IwVector3f pos)
{
    public SolidsSharp.Core.IwVector3f Position = pos;
}

/// <summary>
/// Twelve four-byte fields, 48 bytes per record: two points whose w component carries a diameter,
/// an id, and three zero-filled fields that complete the size.
/// </summary>
public struct PrimitiveRecord
{
    public float Ax, Ay, Az, Aw;
    public float Bx, By, Bz, Bw;
    public uint PrimitiveId;
    public uint Reserved0, Reserved1, Reserved2;
    public PrimitiveRecord(SolidsSharp.Core.IwVector3f a, SolidsSharp.Core.IwVector3f b, float aDiameter, float bDiameter, uint primitiveId)
    {
        Ax = a.x; Ay = a.y; Az = a.z; Aw = aDiameter;
        Bx = b.x; By = b.y; Bz = b.z; Bw = bDiameter;
        // The reserved fields are zeroed explicitly because a struct constructor must assign every
        // field.
        PrimitiveId = primitiveId; Reserved0 = Reserved1 = Reserved2 = 0;
    }
}
/// <summary>
/// Container that holds Vulkan resources for SSBO flag buffers, and the descriptor set.
/// </summary>
public struct MeshFlagsBufferInfo : IDisposable
{
    public Silk.NET.Vulkan.Buffer FlagsBuffer;
    public VulkanMemoryAllocation Allocation;
    public DeviceMemory FlagsMemory => Allocation.Memory;
    public ulong FlagsSizeBytes;
    public DescriptorSet DescriptorSet; // The descriptor set for this buffer
    public DescriptorPool DescriptorPool;
    public ulong DescriptorEpoch;

    public void Dispose() { Graphics.Vulkan.DeleteSSBOBuffer(this); GC.SuppressFinalize(this); }
}
/// <summary>
/// Dispose defers the deletion to Graphics.Vulkan instead of deleting at once.
/// </summary>
public class BufferInfo : IDisposable
{
    public Silk.NET.Vulkan.Buffer Buffer { get; set; }
    public VulkanMemoryAllocation Allocation { get; set; }
    public DeviceMemory Memory => Allocation.Memory;
    public void Dispose() { Graphics.Vulkan.DeferDeleteBuffer(this); GC.SuppressFinalize(this); }
}
public class VulkanTextureInfo : IDisposable
{
    public Silk.NET.Vulkan.Image Image;
    public VulkanMemoryAllocation Allocation;

    public DeviceMemory Memory => Allocation.Memory;
    public ImageView View; // for shader access
    public ImageLayout CurrentLayout; // optional: track current layout
    public DescriptorSet DescriptorSet { get; set; }
    public DescriptorPool? DescriptorPool;

    private bool disposedValue;
    /// <summary>
    /// Needs both handles nonzero and CurrentLayout set to ShaderReadOnlyOptimal, so code that
    /// transitions the image must update CurrentLayout for this to become true.
    /// </summary>
    public bool IsSampledReady
    {
        get
        {
            return View.Handle != 0UL && Image.Handle != 0UL &&
                   CurrentLayout == ImageLayout.ShaderReadOnlyOptimal;
        }
    }
    /// <summary>
    /// Work happens only when disposing is true; then deletion is deferred (skipped if
    /// Graphics.Vulkan is null) and fields are cleared so IsSampledReady turns false and repeat
    /// calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                Graphics.Vulkan?.DeferDeleteTexture(this);
                Image = default; Allocation = default; View = default;
                CurrentLayout = ImageLayout.Undefined;
                DescriptorSet = default;
                DescriptorPool = null;
                disposedValue = true;
            }
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
