/*
 * Recycles ground and AO buffer pairs for viewport effects. The pool hands out a stored pair when
 * it has one and otherwise allocates both buffers. Up to two returned pairs are kept under a lock,
 * and pairs that arrive after closing or beyond that count are disposed. A result holds one pair
 * with its size, generation and sample count, and its first Dispose either returns the pair to its
 * pool or disposes both buffers.
 */
namespace Teltazo.OpenGL;

internal sealed class VulkanViewportEffectsOutputPool : IDisposable
{
    private readonly object _sync = new();
    private readonly Stack<(VulkanRtBuffer Ground, VulkanRtBuffer Ao)> _available = new();
    private readonly VulkanBackend _backend;
    private readonly ulong _groundSize;
    private readonly ulong _aoSize;
    private bool _closed;

    internal VulkanViewportEffectsOutputPool(
        VulkanBackend backend,
        ulong groundSize,
        ulong aoSize)
    {
        _backend = backend;
        _groundSize = groundSize;
        _aoSize = aoSize;
    }

    /// <summary>
    /// The lock covers only the stack. New buffers are created outside it, and when the AO
    /// allocation throws, the ground buffer is disposed so nothing leaks.
    /// </summary>
    internal (VulkanRtBuffer Ground, VulkanRtBuffer Ao) Rent()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            if (_available.Count > 0)
                return _available.Pop();
        }
        var ground = new VulkanRtBuffer(
            _backend,
            _groundSize,
            Silk.NET.Vulkan.BufferUsageFlags.StorageBufferBit |
            Silk.NET.Vulkan.BufferUsageFlags.TransferDstBit |
            Silk.NET.Vulkan.BufferUsageFlags.TransferSrcBit,
            false);
        try
        {
            return (
                ground,
                new(_backend, _aoSize,
                    Silk.NET.Vulkan.BufferUsageFlags.StorageBufferBit |
                    Silk.NET.Vulkan.BufferUsageFlags.TransferDstBit |
                    Silk.NET.Vulkan.BufferUsageFlags.TransferSrcBit,
                    false));
        }
        catch
        {
            ground.Dispose();
            throw;
        }
    }

    internal void Return(VulkanRtBuffer ground, VulkanRtBuffer ao)
    {
        lock (_sync)
        {
            // At most two pairs are kept. With two already stored, a third returned pair is
            // disposed, and any pair returned after Dispose is disposed as well.
            if (!_closed && _available.Count < 2)
            {
                _available.Push((ground, ao));
                return;
            }
        }
        ground.Dispose();
        ao.Dispose();
    }

    public void Dispose()
    {
        (VulkanRtBuffer Ground, VulkanRtBuffer Ao)[] buffers;
        lock (_sync)
        {
            // A second Dispose does nothing. The stored pairs are copied out under the lock and
            // disposed after it is released.
            if (_closed) return;
            _closed = true;
            buffers = [.. _available];
            _available.Clear();
        }
        foreach (var pair in buffers)
        {
            pair.Ground.Dispose();
            pair.Ao.Dispose();
        }
    }
}
/// <summary>Device-resident ground and AO outputs.</summary>
internal sealed class VulkanViewportEffectsResult : IDisposable
{
    private int _disposed;
    private readonly VulkanViewportEffectsOutputPool? _pool;
    internal VulkanRtBuffer GroundBuffer { get; }
    internal VulkanRtBuffer? AoBuffer { get; }
   
    internal VulkanRtBuffer Ground => GroundBuffer;
    internal VulkanRtBuffer? Ao => AoBuffer;
    internal uint Width { get; }
    internal uint Height { get; }
    internal uint Generation { get; }
    internal uint Samples { get; }

    internal VulkanViewportEffectsResult(
        VulkanRtBuffer ground, VulkanRtBuffer ao,
        uint width, uint height, uint generation, uint samples,
        VulkanViewportEffectsOutputPool? pool = null)
    {
        GroundBuffer = ground;
        AoBuffer = ao;
        Width = width;
        Height = height;
        Generation = generation;
        Samples = samples;
        _pool = pool;
    }

    public void Dispose()
    {
        // Only the first call, even across threads, gets past this check, so a pair is never
        // returned or disposed twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        if (_pool != null)
        {
            _pool.Return(GroundBuffer, AoBuffer!);
            return;
        }
        GroundBuffer.Dispose();
        AoBuffer!.Dispose();
    }
}
