/*
 * Creates and owns the GPU resources used to ray trace a captured scene snapshot. VulkanRtBuffer
 * pairs a Vulkan buffer with its own memory and device address; host-visible buffers stay mapped
 * and act as staging for device-local ones. VulkanRtBlas holds one mesh's vertices and indices and
 * records a bottom-level build over them. VulkanRtTopLevel turns the snapshot instances into
 * instance records that point at built BLASes and records the top-level build. VulkanRtScene adds
 * the primitive, per-instance and material buffers that shaders read, and lays them out in one
 * staging region. Lifetimes are shared through reference counts: the scene releases the top level,
 * which in turn releases its BLASes.
 */
using System.Numerics;
using System.Threading;
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL;

/// <summary>
/// Wraps one Vulkan buffer bound at offset 0 to a dedicated allocation, always with a device
/// address; host-visible instances are mapped for their whole life and feed device-local ones
/// through RecordCopyFrom.
/// </summary>
internal sealed class VulkanRtBuffer : IDisposable
{
    private readonly VulkanBackend _backend;
    /// <summary>
    /// Bytes actually allocated, taken from the memory requirements, which can exceed Size;
    /// subtracted from _liveBytes on dispose.
    /// </summary>
    private long _allocationBytes;
    /// <summary>
    /// Process-wide totals across all instances, changed only with Interlocked so buffers created
    /// or disposed on different threads keep them consistent.
    /// </summary>
    private static long _liveAllocations;
    private static long _liveBytes;
    /// <summary>
    /// Non-null only for host-visible buffers after a successful map; Upload refuses to write while
    /// it is null.
    /// </summary>
    private unsafe void* _mapped;

    internal static long LiveAllocationCount => Interlocked.Read(ref _liveAllocations);
    internal static long LiveAllocatedBytes => Interlocked.Read(ref _liveBytes);
    internal Silk.NET.Vulkan.Buffer Buffer { get; private set; }
    internal DeviceMemory Memory { get; private set; }
    internal ulong Size { get; }
    internal ulong Address { get; private set; }
    internal ulong DeviceAddress => Address;
    internal unsafe void* MappedPointer => _mapped;

    internal unsafe VulkanRtBuffer(
        VulkanBackend backend,
        ulong size,
        BufferUsageFlags usage,
        bool hostVisible)
    {
        _backend = backend;
        // Sizes below 16 bytes are raised to 16, so an empty input such as a size of 0 still
        // yields a real buffer with a device address.
        Size = Math.Max(16, size);
        var bufferInfo = new BufferCreateInfo
        {
            SType = StructureType.BufferCreateInfo,
            Size = Size,
            Usage = usage | BufferUsageFlags.ShaderDeviceAddressBit,
            SharingMode = SharingMode.Exclusive
        };
        try
        {
            backend.CheckDeviceResult(backend._vk.CreateBuffer(backend._device, ref bufferInfo, null, out var buffer), "create RT buffer");
            Buffer = buffer;
            backend._vk.GetBufferMemoryRequirements(backend._device, Buffer, out var requirements);
            // The memory must carry the device-address flag too, or querying the address of a
            // buffer bound to it is not permitted.
            var flags = new MemoryAllocateFlagsInfo
            {
                SType = StructureType.MemoryAllocateFlagsInfo,
                Flags = MemoryAllocateFlags.DeviceAddressBit
            };
            var allocation = new MemoryAllocateInfo
            {
                SType = StructureType.MemoryAllocateInfo,
                PNext = &flags,
                AllocationSize = requirements.Size,
                MemoryTypeIndex = backend.FindMemoryType(
                    requirements.MemoryTypeBits,
                    hostVisible
                        ? MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit
                        : MemoryPropertyFlags.DeviceLocalBit)
            };
            backend.CheckDeviceResult(
                backend._vk.AllocateMemory(backend._device, ref allocation, null, out var memory),
                "allocate RT memory");
            Memory = memory;
            // Counters rise as soon as memory exists, before binding, so the decrement in Dispose
            // balances them even if a later step throws.
            _allocationBytes = checked((long)requirements.Size);
            Interlocked.Increment(ref _liveAllocations);
            Interlocked.Add(ref _liveBytes, _allocationBytes);
            backend.CheckDeviceResult(backend._vk.BindBufferMemory(backend._device, Buffer, Memory, 0), "bind RT memory");
            // Mapped once here over Size bytes from offset 0 and left mapped until Dispose.
            if (hostVisible)
            {
                void* mapped = null;
                backend.CheckDeviceResult(
                    backend._vk.MapMemory(backend._device, Memory, 0, Size, 0, ref mapped),
                    "map RT input memory");
                _mapped = mapped;
            }
            var addressInfo = new BufferDeviceAddressInfo
            {
                SType = StructureType.BufferDeviceAddressInfo,
                Buffer = Buffer
            };
            Address = backend._vk.GetBufferDeviceAddress(backend._device, ref addressInfo);
            if (Address == 0)
                throw new InvalidOperationException("RT input allocation has no device address.");
        }
        catch
        {
            // Native objects are cleaned through the same idempotent path used by normal dispose.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Copies the span's raw bytes into the mapped memory at destinationOffset; only works on
    /// host-visible buffers.
    /// </summary>
    internal unsafe void Upload<T>(ReadOnlySpan<T> data, ulong destinationOffset = 0)
        where T : unmanaged
    {
        ulong bytes = checked((ulong)data.Length * (ulong)sizeof(T));
        // The offset is checked before subtracting so Size - destinationOffset cannot wrap; e.g.
        // Size 64, offset 48 and 32 bytes fails because 32 > 16.
        if (_mapped is null || destinationOffset > Size || bytes > Size - destinationOffset)
            throw new InvalidOperationException("Invalid RT snapshot upload.");
        fixed (T* pointer = &data.GetPinnableReference())
        {
            System.Buffer.MemoryCopy(
                pointer,
                (byte*)_mapped + destinationOffset,
                Size - destinationOffset,
                bytes);
        }
    }

    /// <summary>
    /// Records one region copy into this buffer; nothing moves until the command buffer runs, so
    /// the source must stay alive and unchanged until then.
    /// </summary>
    internal unsafe void RecordCopyFrom(
        CommandBuffer command,
        VulkanRtBuffer source,
        ulong bytes,
        ulong sourceOffset = 0,
        ulong destinationOffset = 0)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Both buffers must come from the same backend, the command handle must be non-null, and
        // both ranges must fit; as in Upload, each offset is checked before the subtraction that
        // bounds it.
        if (!ReferenceEquals(_backend, source._backend)
            || command.Handle == 0
            || sourceOffset > source.Size
            || bytes > source.Size - sourceOffset
            || destinationOffset > Size
            || bytes > Size - destinationOffset)
        {
            throw new InvalidOperationException("Invalid RT staging copy.");
        }

        var region = new BufferCopy
        {
            SrcOffset = sourceOffset,
            DstOffset = destinationOffset,
            Size = bytes
        };
        _backend._vk.CmdCopyBuffer(command, source.Buffer, Buffer, 1, &region);
    }

    /// <summary>
    /// Turns any non-success result into an exception naming the action and the result code.
    /// </summary>
    internal static void Check(Result result, string action)
    {
        if (result != Result.Success)
            throw new InvalidOperationException($"Failed to {action}: {result}.");
    }

    /// <summary>
    /// Each part is released only if its handle is non-zero and is then cleared, so a second call,
    /// or the constructor's catch after partial creation, skips what is already gone. Unmap
    /// precedes freeing the mapped memory, and the buffer is destroyed before its backing memory is
    /// freed.
    /// </summary>
    public unsafe void Dispose()
    {
        if (_mapped is not null)
        {
            _backend._vk.UnmapMemory(_backend._device, Memory);
            _mapped = null;
        }
        if (Buffer.Handle != 0)
        {
            _backend._vk.DestroyBuffer(_backend._device, Buffer, null);
            Buffer = default;
        }
        if (Memory.Handle != 0)
        {
            _backend._vk.FreeMemory(_backend._device, Memory, null);
            Memory = default;
            // Counters drop only when memory was really allocated, mirroring the increment in the
            // constructor.
            Interlocked.Decrement(ref _liveAllocations);
            Interlocked.Add(ref _liveBytes, -_allocationBytes);
            _allocationBytes = 0;
        }
        Address = 0;
    }
}

/// <summary>
/// One triangle mesh from a snapshot: vertices and indices share one device-local buffer, and
/// RecordBuild builds a bottom-level structure over it. The creator holds the first reference and
/// each top level using it adds one.
/// </summary>
internal sealed class VulkanRtBlas : IDisposable
{
    private readonly VulkanBackend _backend;
    private readonly ulong _vertexBytes;
    private readonly ulong _indexBytes;
    private readonly ulong _indexOffset;
    /// <summary>
    /// Starts at 1 for the creator; Dispose frees native objects only when the count reaches zero.
    /// </summary>
    private int _references = 1;
    /// <summary>
    /// Storage for the acceleration structure, created in RecordBuild and owned here.
    /// </summary>
    private VulkanRtBuffer? _storage;

    internal VulkanRtSceneSnapshot.Geometry Source { get; }
    internal VulkanRtBuffer GeometryBuffer { get; }
    internal ulong VertexAddress => GeometryBuffer.Address;
    internal ulong IndexAddress => checked(GeometryBuffer.Address + _indexOffset);
    internal ulong UploadSize => checked(_vertexBytes + _indexBytes);
    internal AccelerationStructureKHR Handle { get; private set; }
    /// <summary>
    /// Set by the caller; nothing in this class reads it.
    /// </summary>
    internal bool Built { get; set; }

    internal VulkanRtBlas(VulkanBackend backend, VulkanRtSceneSnapshot.Geometry source)
    {
        _backend = backend;
        Source = source;
        // Vertices are flat floats, nine per vertex to match VertexStride, so 27 floats make 3
        // vertices and 108 bytes.
        _vertexBytes = checked((ulong)source.Vertices.Length * sizeof(float));
        _indexBytes = checked((ulong)source.Indices.Length * sizeof(uint));
        // Indices start at the next 16-byte boundary after the vertices: 108 vertex bytes put them
        // at offset 112.
        _indexOffset = AlignSize(_vertexBytes, 16);
        GeometryBuffer = new VulkanRtBuffer(
            backend,
            checked(_indexOffset + _indexBytes),
            BufferUsageFlags.AccelerationStructureBuildInputReadOnlyBitKhr
                | BufferUsageFlags.StorageBufferBit
                | BufferUsageFlags.TransferDstBit,
            hostVisible: false);
    }

    /// <summary>
    /// Writes vertices then indices back to back into mapped staging and records copies into the
    /// geometry buffer. In staging the indices follow the vertices directly, while here they land
    /// at _indexOffset, so staging needs UploadSize bytes from stagingOffset, which can be less
    /// than the geometry buffer.
    /// </summary>
    internal void RecordUpload(CommandBuffer command, VulkanRtBuffer staging, ulong stagingOffset)
    {
        staging.Upload<float>(Source.Vertices, stagingOffset);
        ulong indexStagingOffset = checked(stagingOffset + _vertexBytes);
        staging.Upload<uint>(Source.Indices, indexStagingOffset);
        GeometryBuffer.RecordCopyFrom(command, staging, _vertexBytes, stagingOffset);
        GeometryBuffer.RecordCopyFrom(command, staging, _indexBytes, indexStagingOffset, _indexOffset);
    }

    /// <summary>
    /// Queries build sizes, creates storage and the structure, then records the build. The build
    /// reads vertices and indices by device address, so the uploaded data must be in place when it
    /// runs. The returned scratch buffer belongs to the caller and must outlive execution of the
    /// command buffer.
    /// </summary>
    internal unsafe VulkanRtBuffer RecordBuild(CommandBuffer command)
    {
        var triangles = new AccelerationStructureGeometryTrianglesDataKHR
        {
            SType = StructureType.AccelerationStructureGeometryTrianglesDataKhr,
            VertexFormat = Format.R32G32B32Sfloat,
            VertexData = new DeviceOrHostAddressConstKHR { DeviceAddress = VertexAddress },
            VertexStride = 9ul * sizeof(float),
            MaxVertex = checked((uint)(Source.Vertices.Length / 9 - 1)),
            IndexType = IndexType.Uint32,
            IndexData = new DeviceOrHostAddressConstKHR { DeviceAddress = IndexAddress }
        };
        var geometry = new AccelerationStructureGeometryKHR
        {
            SType = StructureType.AccelerationStructureGeometryKhr,
            GeometryType = GeometryTypeKHR.TrianglesKhr,
            Flags = 0,
            Geometry = new AccelerationStructureGeometryDataKHR { Triangles = triangles }
        };
        var info = new AccelerationStructureBuildGeometryInfoKHR
        {
            SType = StructureType.AccelerationStructureBuildGeometryInfoKhr,
            Type = AccelerationStructureTypeKHR.BottomLevelKhr,
            Flags = BuildAccelerationStructureFlagsKHR.PreferFastTraceBitKhr,
            Mode = BuildAccelerationStructureModeKHR.BuildKhr,
            GeometryCount = 1,
            PGeometries = &geometry
        };
        // Every three indices form one triangle, so 36 indices give 12 primitives.
        uint primitiveCount = (uint)(Source.Indices.Length / 3);
        var sizes = new AccelerationStructureBuildSizesInfoKHR
        {
            SType = StructureType.AccelerationStructureBuildSizesInfoKhr
        };
        _backend.RtAccelerationStructures.GetAccelerationStructureBuildSizes(
            _backend._device,
            AccelerationStructureBuildTypeKHR.DeviceKhr,
            &info,
            &primitiveCount,
            &sizes);
        _storage = new VulkanRtBuffer(
            _backend,
            sizes.AccelerationStructureSize,
            BufferUsageFlags.AccelerationStructureStorageBitKhr,
            hostVisible: false);
        var create = new AccelerationStructureCreateInfoKHR
        {
            SType = StructureType.AccelerationStructureCreateInfoKhr,
            Type = AccelerationStructureTypeKHR.BottomLevelKhr,
            Buffer = _storage.Buffer,
            Size = sizes.AccelerationStructureSize
        };
        _backend.CheckDeviceResult(
            _backend.RtAccelerationStructures.CreateAccelerationStructure(
                _backend._device, ref create, null, out var handle),
            "create viewport BLAS");
        Handle = handle;
        // Scratch gets alignment - 1 extra bytes so that rounding its address up still leaves
        // BuildScratchSize usable bytes.
        ulong alignment = _backend.RtScratchAlignment();
        var scratch = new VulkanRtBuffer(
            _backend,
            checked(sizes.BuildScratchSize + alignment - 1),
            BufferUsageFlags.StorageBufferBit,
            hostVisible: false);
        info.DstAccelerationStructure = Handle;
        // Example: with alignment 128 and scratch at 1000, the build uses 1024, which fits inside
        // the 127 extra bytes.
        info.ScratchData.DeviceAddress = Align(scratch.Address, alignment);
        var range = new AccelerationStructureBuildRangeInfoKHR { PrimitiveCount = primitiveCount };
        var ranges = &range;
        _backend.RtAccelerationStructures.CmdBuildAccelerationStructures(command, 1, &info, &ranges);
        return scratch;
    }

    /// <summary>
    /// Asked of the driver on every read; meaningful only after RecordBuild has created Handle.
    /// </summary>
    internal unsafe ulong DeviceAddress
    {
        get
        {
            var info = new AccelerationStructureDeviceAddressInfoKHR
            {
                SType = StructureType.AccelerationStructureDeviceAddressInfoKhr,
                AccelerationStructure = Handle
            };
            return _backend.RtAccelerationStructures.GetAccelerationStructureDeviceAddress(
                _backend._device, ref info);
        }
    }

    /// <summary>
    /// Rounds up to a multiple of a non-zero alignment by integer division: Align(108, 16) = 123 /
    /// 16 * 16 = 112, and aligned values are unchanged. An overflowing sum throws rather than
    /// wraps.
    /// </summary>
    internal static ulong Align(ulong address, ulong alignment)
    {
        return checked((address + alignment - 1) / alignment * alignment);
    }

    internal static ulong AlignSize(ulong size, ulong alignment)
    {
        return Align(size, alignment);
    }

    internal void AddReference()
    {
        Interlocked.Increment(ref _references);
    }

    /// <summary>
    /// Drops one reference; at zero the structure is destroyed before the storage buffer it lives
    /// in, then the geometry buffer is freed.
    /// </summary>
    public unsafe void Dispose()
    {
        if (Interlocked.Decrement(ref _references) != 0)
            return;
        if (Handle.Handle != 0)
        {
            _backend.RtAccelerationStructures.DestroyAccelerationStructure(
                _backend._device, Handle, null);
        }
        Handle = default;
        _storage?.Dispose();
        GeometryBuffer.Dispose();
    }
}

/// <summary>
/// Instance records and the top-level acceleration structure over a set of BLASes for one snapshot;
/// it holds references on those BLASes so they outlive it.
/// </summary>
internal sealed class VulkanRtTopLevel : IDisposable
{
    private readonly VulkanBackend _backend;
    private readonly VulkanRtBlas[] _geometries;
    private int _references;
    private VulkanRtBuffer? _storage;
    private VulkanRtBuffer? _instances;
    /// <summary>
    /// CPU-side instance records, emptied by RecordUpload once written to staging.
    /// </summary>
    private AccelerationStructureInstanceKHR[] _instanceData;
    private readonly ulong _instanceBytes;

    internal VulkanRtSceneSnapshot Snapshot { get; }
    internal AccelerationStructureKHR Handle { get; private set; }
    internal ulong UploadSize => _instanceBytes;

    /// <summary>
    /// Lays out one TLAS instance per snapshot instance. Every BLAS must already be built, since
    /// its device address goes into the instance record.
    /// </summary>
    internal unsafe VulkanRtTopLevel(VulkanBackend backend, VulkanRtSceneSnapshot snapshot, VulkanRtBlas[] geometries)
    {
        _backend = backend;
        Snapshot = snapshot;
        _geometries = geometries;
        _references = 1;
        // The top level holds one reference on each BLAS; Dispose releases them.
        foreach (var geometry in geometries)
            geometry.AddReference();
        _instanceData = new AccelerationStructureInstanceKHR[snapshot.Instances.Count];
        for (int i = 0; i < _instanceData.Length; i++)
        {
            var instance = snapshot.Instances[i];
            // Snapshot transforms are column-major 4x4; the instance takes the top three rows,
            // row-major.
            var transform = new TransformMatrixKHR();
            // Example: row 0, column 3 reads element 12, the X translation of a column-major
            // matrix.
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 4; column++)
                    transform.Matrix[row * 4 + column] = instance.Transform[column * 4 + row];
            // The reference is the built BLAS address of the instance's geometry; mask 0xFF makes
            // the instance visible to any ray mask, and disabled culling lets rays hit either
            // triangle face.
            _instanceData[i] = new AccelerationStructureInstanceKHR
            {
                Transform = transform,
                // The custom index selects the instance's entry in the scene's instance buffer.
                InstanceCustomIndex = (uint)i,
                Mask = 0xFF,
                InstanceShaderBindingTableRecordOffset = 0,
                Flags = GeometryInstanceFlagsKHR.TriangleFacingCullDisableBitKhr,
                AccelerationStructureReference = geometries[instance.GeometryIndex].DeviceAddress
            };
        }
        // Records are packed back to back; with no instances this is 0 and the buffer below is
        // raised to the 16-byte minimum.
        _instanceBytes = checked((ulong)_instanceData.Length * (ulong)sizeof(AccelerationStructureInstanceKHR));
        _instances = new VulkanRtBuffer(
            backend,
            _instanceBytes,
            BufferUsageFlags.AccelerationStructureBuildInputReadOnlyBitKhr | BufferUsageFlags.TransferDstBit,
            hostVisible: false);
    }

    /// <summary>
    /// Decides whether this top level can stand for another snapshot. Only instance count, each
    /// instance's geometry key and exact transform values are compared, in order, so reordered
    /// instances or any changed transform element count as different.
    /// </summary>
    internal bool Matches(VulkanRtSceneSnapshot snapshot)
    {
        if (Snapshot.Instances.Count != snapshot.Instances.Count)
            return false;
        for (int i = 0; i < snapshot.Instances.Count; i++)
        {
            var current = Snapshot.Instances[i];
            var requested = snapshot.Instances[i];
            if (Snapshot.Geometries[current.GeometryIndex].GeometryKey
                != snapshot.Geometries[requested.GeometryIndex].GeometryKey
                || !current.Transform.AsSpan().SequenceEqual(requested.Transform))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Writes the records into staging, records the copy to the device buffer and drops the CPU
    /// copy; staging needs UploadSize bytes at stagingOffset. An empty array is taken to mean the
    /// upload already ran, so a second call throws.
    /// </summary>
    internal void RecordUpload(CommandBuffer command, VulkanRtBuffer staging, ulong stagingOffset)
    {
        if (_instanceData.Length == 0)
            throw new InvalidOperationException("Viewport TLAS input was already uploaded.");
        staging.Upload<AccelerationStructureInstanceKHR>(_instanceData, stagingOffset);
        _instances!.RecordCopyFrom(command, staging, _instanceBytes, stagingOffset);
        _instanceData = [];
    }

    /// <summary>
    /// Records the top-level build over the uploaded instance buffer with one primitive per
    /// instance, aligning scratch as the BLAS build does. The instance copy must be in place when
    /// the build runs, and the caller owns the returned scratch until the command buffer finishes.
    /// </summary>
    internal unsafe VulkanRtBuffer RecordBuild(CommandBuffer command)
    {
        var instancesData = new AccelerationStructureGeometryInstancesDataKHR
        {
            SType = StructureType.AccelerationStructureGeometryInstancesDataKhr,
            Data = new DeviceOrHostAddressConstKHR { DeviceAddress = _instances!.Address }
        };
        var geometry = new AccelerationStructureGeometryKHR
        {
            SType = StructureType.AccelerationStructureGeometryKhr,
            GeometryType = GeometryTypeKHR.InstancesKhr,
            Geometry = new AccelerationStructureGeometryDataKHR { Instances = instancesData }
        };
        uint primitiveCount = checked((uint)Snapshot.Instances.Count);
        var info = new AccelerationStructureBuildGeometryInfoKHR
        {
            SType = StructureType.AccelerationStructureBuildGeometryInfoKhr,
            Type = AccelerationStructureTypeKHR.TopLevelKhr,
            Flags = BuildAccelerationStructureFlagsKHR.PreferFastTraceBitKhr,
            Mode = BuildAccelerationStructureModeKHR.BuildKhr,
            GeometryCount = 1,
            PGeometries = &geometry
        };
        var sizes = new AccelerationStructureBuildSizesInfoKHR
        {
            SType = StructureType.AccelerationStructureBuildSizesInfoKhr
        };
        _backend.RtAccelerationStructures.GetAccelerationStructureBuildSizes(
            _backend._device,
            AccelerationStructureBuildTypeKHR.DeviceKhr,
            &info,
            &primitiveCount,
            &sizes);
        _storage = new VulkanRtBuffer(
            _backend,
            sizes.AccelerationStructureSize,
            BufferUsageFlags.AccelerationStructureStorageBitKhr,
            hostVisible: false);
        var create = new AccelerationStructureCreateInfoKHR
        {
            SType = StructureType.AccelerationStructureCreateInfoKhr,
            Type = AccelerationStructureTypeKHR.TopLevelKhr,
            Buffer = _storage.Buffer,
            Size = sizes.AccelerationStructureSize
        };
        _backend.CheckDeviceResult(
            _backend.RtAccelerationStructures.CreateAccelerationStructure(
                _backend._device, ref create, null, out var handle),
            "create viewport TLAS");
        Handle = handle;
        ulong alignment = _backend.RtScratchAlignment();
        var scratch = new VulkanRtBuffer(
            _backend,
            checked(sizes.BuildScratchSize + alignment - 1),
            BufferUsageFlags.StorageBufferBit,
            hostVisible: false);
        info.DstAccelerationStructure = Handle;
        info.ScratchData.DeviceAddress = VulkanRtBlas.Align(scratch.Address, alignment);
        var offset = new AccelerationStructureBuildRangeInfoKHR { PrimitiveCount = primitiveCount };
        var ranges = &offset;
        _backend.RtAccelerationStructures.CmdBuildAccelerationStructures(command, 1, &info, &ranges);
        return scratch;
    }

    internal void AddReference()
    {
        Interlocked.Increment(ref _references);
    }

    /// <summary>
    /// At zero, destroys the structure, frees storage and the instance buffer, then releases one
    /// reference per BLAS entry, balancing the constructor's AddReference calls.
    /// </summary>
    public unsafe void Dispose()
    {
        if (Interlocked.Decrement(ref _references) != 0)
            return;
        if (Handle.Handle != 0)
            _backend.RtAccelerationStructures.DestroyAccelerationStructure(
                _backend._device, Handle, null);
        Handle = default;
        _storage?.Dispose();
        _instances?.Dispose();
        foreach (var geometry in _geometries)
            geometry.Dispose();
    }
}

/// <summary>
/// Shader-side data that goes with the TLAS: primitive records per geometry, one
/// VulkanRtInstanceData per instance and the material table. Each lives in a device-local buffer
/// filled from one staging region by RecordUploads.
/// </summary>
internal sealed class VulkanRtScene : IDisposable
{
    private VulkanRtBuffer? _primitiveBuffer;
    private ulong _primitiveBytes;
    private ulong _instanceBytes;
    private ulong _materialBytes;
    /// <summary>
    /// Offsets within the staging region: primitives start at 0, then instances and materials each
    /// start on a 16-byte boundary.
    /// </summary>
    private ulong _instanceUploadOffset;
    private ulong _materialUploadOffset;
    /// <summary>
    /// Start of each geometry's primitive records in the primitive buffer, each on a 16-byte
    /// boundary.
    /// </summary>
    private ulong[] _primitiveOffsets = Array.Empty<ulong>();
    /// <summary>
    /// Starts at 1 for the creator; AcquireLease adds one per lease.
    /// </summary>
    private int _references = 1;
    private bool _uploaded;
    private VulkanRtInstanceData[] _instanceData = Array.Empty<VulkanRtInstanceData>();
    private GpuMaterialData[] _materialData = Array.Empty<GpuMaterialData>();

    internal VulkanRtSceneSnapshot Snapshot { get; }
    internal ulong SnapshotKey => Snapshot.Revision;
    internal Vector3 BoundsMin => Snapshot.Minimum;
    internal Vector3 BoundsMax => Snapshot.Maximum;
    internal VulkanRtTopLevel TopLevel { get; }
    internal AccelerationStructureKHR Tlas => TopLevel.Handle;
    internal VulkanRtBuffer? InstanceBuffer { get; private set; }
    internal VulkanRtBuffer? MaterialsBuffer { get; private set; }
    internal ulong UploadSize { get; private set; }

    internal unsafe VulkanRtScene(
        VulkanBackend backend,
        VulkanRtSceneSnapshot snapshot,
        VulkanRtBlas[] geometries,
        VulkanRtTopLevel topLevel)
    {
        Snapshot = snapshot;
        TopLevel = topLevel;
        try
        {
            // These records are copied byte for byte into buffers read on the device, so their
            // managed sizes must equal the expected 32 and 48 bytes.
            if (sizeof(VulkanRtInstanceData) != 32 || sizeof(VulkanRtPrimitiveData) != 48)
                throw new TypeLoadException("Viewport RT metadata ABI mismatch.");
            _primitiveOffsets = new ulong[snapshot.Geometries.Count];
            for (int i = 0; i < snapshot.Geometries.Count; i++)
            {
                // Example: geometries with 3 and 2 primitives get offsets 0 and 144, since 3 × 48
                // is already aligned, and 240 bytes in total.
                _primitiveBytes = VulkanRtBlas.AlignSize(_primitiveBytes, 16);
                _primitiveOffsets[i] = _primitiveBytes;
                _primitiveBytes = checked(_primitiveBytes
                    + (ulong)snapshot.Geometries[i].Primitives.Length * (ulong)sizeof(VulkanRtPrimitiveData));
            }
            _primitiveBuffer = new VulkanRtBuffer(
                backend,
                _primitiveBytes,
                BufferUsageFlags.StorageBufferBit | BufferUsageFlags.TransferDstBit,
                false);
            _instanceData = new VulkanRtInstanceData[snapshot.Instances.Count];
            for (int i = 0; i < _instanceData.Length; i++)
            {
                var instance = snapshot.Instances[i];
                int geometryIndex = instance.GeometryIndex;
                var geometry = geometries[geometryIndex];
                // Record i matches TLAS InstanceCustomIndex i because both loops walk
                // snapshot.Instances in order; the 36-byte stride equals the nine-float vertex
                // stride used for the BLAS.
                _instanceData[i] = new VulkanRtInstanceData
                {
                    VertexAddress = geometry.VertexAddress,
                    IndexAddress = geometry.IndexAddress,
                    PrimitiveAddress = checked(_primitiveBuffer.Address + _primitiveOffsets[geometryIndex]),
                    VertexStrideBytes = 36,
                    IndexCount = (uint)geometry.Source.Indices.Length
                };
            }
            _instanceBytes = checked((ulong)_instanceData.Length
                * (ulong)sizeof(VulkanRtInstanceData));
            InstanceBuffer = new VulkanRtBuffer(
                backend,
                _instanceBytes,
                BufferUsageFlags.StorageBufferBit | BufferUsageFlags.TransferDstBit,
                false);
            // A snapshot with no materials still gets one zero-filled entry, so the material table
            // is never empty.
            _materialData = snapshot.Materials.Length != 0
                ? snapshot.Materials
                : new GpuMaterialData[1];
            // Each material occupies 288 bytes.
            _materialBytes = checked((ulong)_materialData.Length * 288);
            MaterialsBuffer = new VulkanRtBuffer(
                backend,
                _materialBytes,
                BufferUsageFlags.StorageBufferBit | BufferUsageFlags.TransferDstBit,
                false);
            // Continuing the example with 2 instances of 32 bytes: instances start at 240,
            // materials at 304, and one material makes UploadSize 592.
            _instanceUploadOffset = VulkanRtBlas.AlignSize(_primitiveBytes, 16);
            _materialUploadOffset = VulkanRtBlas.AlignSize(
                checked(_instanceUploadOffset + _instanceBytes),
                16);
            UploadSize = checked(_materialUploadOffset + _materialBytes);
        }
        catch
        {
            // Dispose drops the creator's reference here, which also releases one reference on the
            // top level; buffers not yet created are null and skipped.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Fills staging from stagingOffset using the constructor's layout, so the buffer must be
    /// host-visible with UploadSize bytes there. It records three copies, the primitive one
    /// including the alignment gaps between geometries, then drops the CPU arrays; only one call is
    /// allowed.
    /// </summary>
    internal void RecordUploads(CommandBuffer command, VulkanRtBuffer staging, ulong stagingOffset)
    {
        if (_uploaded)
            throw new InvalidOperationException("Viewport RT scene inputs were already uploaded.");
        for (int i = 0; i < Snapshot.Geometries.Count; i++)
        {
            staging.Upload<VulkanRtPrimitiveData>(Snapshot.Geometries[i].Primitives,
                checked(stagingOffset + _primitiveOffsets[i]));
        }
        _primitiveBuffer!.RecordCopyFrom(command, staging, _primitiveBytes, stagingOffset);
        ulong instanceOffset = checked(stagingOffset + _instanceUploadOffset);
        staging.Upload<VulkanRtInstanceData>(_instanceData, instanceOffset);
        InstanceBuffer!.RecordCopyFrom(command, staging, _instanceBytes, instanceOffset);
        ulong materialOffset = checked(stagingOffset + _materialUploadOffset);
        staging.Upload<GpuMaterialData>(_materialData, materialOffset);
        MaterialsBuffer!.RecordCopyFrom(command, staging, _materialBytes, materialOffset);
        _instanceData = [];
        _materialData = [];
        _uploaded = true;
    }

    /// <summary>
    /// Adds a reference for a caller that needs the scene kept alive; if the scene is already
    /// disposed, the increment is undone and the call throws.
    /// </summary>
    internal IDisposable AcquireLease()
    {
        // Example: a live scene at count 1 goes to 2 and gets a lease; a disposed one goes from 0
        // to 1, which is at most 1, so it is rejected.
        if (Interlocked.Increment(ref _references) <= 1)
        {
            Interlocked.Decrement(ref _references);
            throw new ObjectDisposedException(nameof(VulkanRtScene));
        }
        return new SceneLease(this);
    }

    /// <summary>
    /// Only the last release frees the buffers and releases one reference on the top level.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Decrement(ref _references) != 0) return;
        _primitiveBuffer?.Dispose();
        MaterialsBuffer?.Dispose();
        InstanceBuffer?.Dispose();
        TopLevel.Dispose();
    }

    /// <summary>
    /// Releases exactly one scene reference; the Exchange makes repeated or concurrent Dispose
    /// calls release it only once.
    /// </summary>
    private sealed class SceneLease : IDisposable
    {
        private VulkanRtScene? _scene;

        internal SceneLease(VulkanRtScene scene)
        {
            _scene = scene;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _scene, null)?.Dispose();
        }
    }
}
