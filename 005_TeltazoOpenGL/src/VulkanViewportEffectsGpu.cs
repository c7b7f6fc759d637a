/*
 * Runs ray-traced viewport effects on a Vulkan device: a ground pass and an ambient-occlusion (AO)
 * pass write into per-pixel storage buffers, which are then published as result objects. The
 * constructor builds the buffers, descriptor sets, ray-tracing pipeline and shader binding table,
 * an optional AO resolve compute pipeline, and one command buffer with its fence. All GPU work
 * goes through that single command buffer, so only one submission may be in flight; _submitted and
 * _publishing gate every new submission. Callers submit tile batches with TrySubmitTileBatch, and
 * finish each one with Poll or WaitForCompletion. They then call TryPublish, complete that too,
 * and take the output with TakePublishedResult.
 */
using Silk.NET.Vulkan;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Teltazo.OpenGL;

internal sealed partial class VulkanViewportEffectsGpu : IDisposable {
    /// <summary>
    /// Upper bound on samplesPerPixel for one ground dispatch; AO dispatches allow up to 4096.
    /// </summary>
    const uint MaxGroundSamplesPerDispatch = 8u;
    /// <summary>
    /// Stage mask shared by the descriptor bindings and the 16-byte push-constant range.
    /// </summary>
    const ShaderStageFlags RayStages = ShaderStageFlags.RaygenBitKhr | ShaderStageFlags.MissBitKhr |
        ShaderStageFlags.ClosestHitBitKhr | ShaderStageFlags.AnyHitBitKhr;
    readonly VulkanBackend _backend;
    /// <summary>
    /// Acquired in the constructor and released last in Dispose, so the scene's acceleration
    /// structure and buffers stay alive while the descriptor set refers to them.
    /// </summary>
    readonly IDisposable _sceneLease;
    readonly VulkanRtScene _scene;
    /// <summary>
    /// Index 0 is the stage-output layout; indices 1 and 2 are built from the same scene bindings,
    /// so the compute resolve can bind the scene set at set index 2.
    /// </summary>
    readonly DescriptorSetLayout[] _layouts = new DescriptorSetLayout[3];
    /// <summary>
    /// Set 0 holds the ground buffer, set 1 the AO accumulation buffer (both use layout 0), and set
    /// 2 the scene bindings.
    /// </summary>
    readonly DescriptorSet[] _sets = new DescriptorSet[3];
    VulkanRtBuffer _camera, _clippers, _uniform, _ground, _aoAccumulation, _aoResolved;
    VulkanViewportEffectsOutputPool _outputPool;
    DescriptorPool _descriptorPool;
    PipelineLayout _pipelineLayout;
    Pipeline _pipeline, _aoResolvePipeline;
    VulkanRtBuffer _sbt;
    StridedDeviceAddressRegionKHR _miss, _hit;
    /// <summary>
    /// Entry 0 points at shader group 0 and entry 1 at shader group 1; TrySubmitTileBatch picks one
    /// per dispatch by the ao flag.
    /// </summary>
    readonly StridedDeviceAddressRegionKHR[] _raygen = new StridedDeviceAddressRegionKHR[2];
    CommandPool _commandPool;
    CommandBuffer _command;
    Fence _fence;
    /// <summary>
    /// _submitted is true from submission until the fence result is consumed. _initialized records
    /// that the outputs were cleared by the first trace batch. _pendingTraceBatch marks the
    /// in-flight work as a trace, so its timing adds to the total.
    /// </summary>
    bool _submitted, _initialized, _publishing, _detachWorkingOutputs, _disposed, _bindless, _pendingTraceBatch;
    bool _traceGround, _traceAo;
    /// <summary>
    /// Exclusive end of the sample range of the last submitted batch; it is stamped into each
    /// published result.
    /// </summary>
    uint _samples;
    ViewportEffectsUniform _parameters;
    VulkanViewportEffectsResult _pendingResult, _completedResult;
    /// <summary>
    /// Two-entry timestamp pool, nanoseconds per tick, and the counter width used to mask tick
    /// differences; the handle stays zero when timing is unavailable.
    /// </summary>
    QueryPool _timestamps; float _timestampPeriod; uint _timestampValidBits;
    internal double LastGpuMilliseconds { get; private set; }
    internal double TotalTraceGpuMilliseconds { get; private set; }
    internal long TileBatchSubmissionCount { get; private set; }
    internal long TileDispatchCount { get; private set; }
    internal ulong AoPixelLaunchCount { get; private set; }
    internal ulong AoSampleSlotCount { get; private set; }
    internal ulong GroundPixelLaunchCount { get; private set; }
    internal bool IsPending => _submitted;
    /// <summary>
    /// These two become null once a detaching publish completes, because the published result takes
    /// them over.
    /// </summary>
    internal VulkanRtBuffer GroundBuffer => _ground;
    internal VulkanRtBuffer AoBuffer => _aoResolved;
    internal VulkanRtBuffer AoAccumulationBuffer => _aoAccumulation;

    internal VulkanViewportEffectsGpu(VulkanBackend backend, VulkanRtScene scene, float[] capturedCamera,
        DescriptorImageInfo[] materialImages, DescriptorImageInfo[] environmentImages, ViewportEffectsUniform uniform) {
        // Validation runs before any field is set, so a bad argument throws without acquiring a
        // lease.
        ArgumentNullException.ThrowIfNull(capturedCamera);
        ArgumentNullException.ThrowIfNull(materialImages);
        ArgumentNullException.ThrowIfNull(environmentImages);
        if (uniform.Dimensions.X == 0 || uniform.Dimensions.Y == 0)
            throw new ArgumentException("RT effect dimensions must be nonzero.", nameof(uniform));
        if (capturedCamera.Length < 588 || environmentImages.Length != 2)
            throw new ArgumentException("The effects pipeline requires the complete camera and two environment images.");
        _backend = backend; _scene = scene; _sceneLease = scene.AcquireLease(); _parameters = uniform;
        // Bindless shaders are chosen only when the device supports them and at least one material
        // image exists; otherwise binding 10 has a count of zero.
        _bindless = backend.SupportsBindlessMaterialTextures && materialImages.Length > 0;
        // Bit 8 of Dimensions.W enables AO; IsGroundActive decodes the ground bits the same way
        // GetAllocationSizes does.
        _traceGround = IsGroundActive(uniform.Dimensions.W); _traceAo = (uniform.Dimensions.W & 8u) != 0;
        // Any failure below disposes whatever was built so far. Dispose tolerates zero handles and
        // null buffers, and it also releases the scene lease.
        try {
            if (scene.Snapshot.HasTextures && !_bindless) throw new NotSupportedException(
                "Textured ray-traced reflections require a complete bindless material snapshot.");
            // The uniform buffer is a fixed 272 bytes, so the managed struct layout must match
            // that size exactly.
            if (Marshal.SizeOf<ViewportEffectsUniform>() != 272) throw new TypeLoadException("Viewport effects uniform ABI mismatch.");
            var (groundAllocationSize, aoAllocationSize, rgbaAllocationSize)=GetAllocationSizes(uniform.Dimensions.X,uniform.Dimensions.Y,uniform.Dimensions.W);
            PhysicalDeviceProperties pd; backend._vk.GetPhysicalDeviceProperties(backend._physicalDevice, out pd);
            // Every descriptor binds its buffer's whole range, so each storage buffer must fit
            // within the device limit.
            if (groundAllocationSize>pd.Limits.MaxStorageBufferRange||aoAllocationSize>pd.Limits.MaxStorageBufferRange)
                throw new NotSupportedException("The viewport exceeds this device's RT effects storage-buffer range.");
            _timestampPeriod = pd.Limits.TimestampPeriod; _timestampValidBits = backend.RtTimestampValidBits;
            _camera = new VulkanRtBuffer(backend, (ulong)capturedCamera.Length * sizeof(float), BufferUsageFlags.UniformBufferBit, true);
            _camera.Upload<float>(capturedCamera);
            _clippers = new VulkanRtBuffer(backend, (ulong)scene.Snapshot.VolumeClippers.Length * sizeof(float), BufferUsageFlags.StorageBufferBit, true);
            _clippers.Upload<float>(scene.Snapshot.VolumeClippers);
            _uniform = new VulkanRtBuffer(backend, 272ul, BufferUsageFlags.UniformBufferBit, true);
            _uniform.Upload<ViewportEffectsUniform>(new[] { uniform });
            _ground = new VulkanRtBuffer(backend, groundAllocationSize, BufferUsageFlags.StorageBufferBit | BufferUsageFlags.TransferDstBit | BufferUsageFlags.TransferSrcBit, false);
            _aoAccumulation = new VulkanRtBuffer(backend, aoAllocationSize, BufferUsageFlags.StorageBufferBit | BufferUsageFlags.TransferDstBit | BufferUsageFlags.TransferSrcBit, false);
            _aoResolved = new VulkanRtBuffer(backend, rgbaAllocationSize, BufferUsageFlags.StorageBufferBit | BufferUsageFlags.TransferDstBit | BufferUsageFlags.TransferSrcBit, false);
            // The pool is sized like the ground and resolved-AO buffers, which are the two buffers
            // TryPublish copies into rented pairs.
            _outputPool = new VulkanViewportEffectsOutputPool(backend, groundAllocationSize, rgbaAllocationSize);
            // Order matters: descriptors need the buffers, the pipeline needs the set layouts, and
            // the AO resolve pipeline reuses the pipeline layout.
            CreateDescriptors(materialImages, environmentImages);
            CreatePipelineAndSbt();
            if (_traceAo) CreateAoResolvePipeline();
            CreateCommands();
        } catch { Dispose(); throw; }
    }

    /// <summary>
    /// Ground tracing is on when bit 16 is set, or when bit 1 is set together with bit 2 or bit 4.
    /// For example, flags 3 enable it, while flags 1 or 6 alone do not.
    /// </summary>
    static bool IsGroundActive(uint flags) => (flags & 16u) != 0
        || ((flags & 1u) != 0 && (flags & 6u) != 0);

    /// <summary>
    /// Each buffer is a 16-byte header plus a per-pixel payload of 48 bytes (ground), 16 bytes (AO
    /// accumulation) or 4 bytes (resolved AO). A disabled effect keeps only the header. For
    /// 1920x1080 (2,073,600 pixels) the sizes are 99,532,816, 33,177,616 and 8,294,416 bytes.
    /// Overflow throws through checked arithmetic.
    /// </summary>
    internal static (ulong Ground, ulong AoAccumulation, ulong AoResolved) GetAllocationSizes(
        uint width, uint height, uint flags) {
        if (width == 0 || height == 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Viewport effect dimensions must be positive.");
        ulong pixels = checked((ulong)width * height);
        bool traceGround = IsGroundActive(flags);
        bool traceAo = (flags & 8u) != 0;
        return (traceGround ? checked(16ul + pixels * 48ul) : 16ul, traceAo ? checked(16ul + pixels * 16ul) : 16ul,
            traceAo ? checked(16ul + pixels * sizeof(uint)) : 16ul);
    }

    static DescriptorSetLayoutBinding Binding(uint binding, DescriptorType type, uint count) => new() {
        Binding = binding, DescriptorType = type, DescriptorCount = count, StageFlags = RayStages
    };
    /// <summary>
    /// Binds the buffer from offset 0 over its full Size as a single descriptor.
    /// </summary>
    unsafe void WriteBuffer(DescriptorSet set, uint binding, VulkanRtBuffer buffer, DescriptorType type = DescriptorType.StorageBuffer) {
        DescriptorBufferInfo info=new(){Buffer=buffer.Buffer,Offset=0,Range=buffer.Size}; WriteDescriptorSet w=new(){ SType=StructureType.WriteDescriptorSet,DstSet=set,DstBinding=binding,DescriptorType=type,DescriptorCount=1,PBufferInfo=&info };
        _backend._vk.UpdateDescriptorSets(_backend._device,1,&w,0,null);
    }
    /// <summary>
    /// Every slot must hold a real image view and sampler; otherwise it throws before any
    /// descriptor is written. The whole array is written in one update starting at array element 0.
    /// </summary>
    unsafe void WriteImages(DescriptorSet set, uint binding, DescriptorImageInfo[] images) {
        foreach (var i in images) if (i.ImageView.Handle==0||i.Sampler.Handle==0)
            throw new InvalidOperationException("RT descriptor snapshots must contain valid fallback textures in every slot.");
        fixed (DescriptorImageInfo* p=images) { WriteDescriptorSet w=new(){ SType=StructureType.WriteDescriptorSet,DstSet=set,DstBinding=binding,DescriptorType=DescriptorType.CombinedImageSampler,DescriptorCount=(uint)images.Length,PImageInfo=p }; _backend._vk.UpdateDescriptorSets(_backend._device,1,&w,0,null); }
    }
    /// <summary>
    /// Layout 0 is a stage output set, binding 0: the ground buffer in set 0, the AO accumulation in
    /// set 1. Layouts 1 and 2 are one scene layout (bound at set 1 for tracing, at set 2 for the AO
    /// resolve, so set 2 is allocated once): 0 TLAS, 1 camera, 2 effects uniform, 3 volume
    /// clippers, 4 instances, 5 materials, 6 ground, 7 AO accumulation, 8 resolved AO, 9 the two
    /// environment maps, 10 the material textures.
    /// </summary>
    unsafe void CreateDescriptors(DescriptorImageInfo[] materialImages, DescriptorImageInfo[] environmentImages) {
        var d=_backend._device; var v=_backend._vk;
        DescriptorSetLayoutBinding stage=Binding(0,DescriptorType.StorageBuffer,1);
        DescriptorSetLayoutBinding[] scene={Binding(0,DescriptorType.AccelerationStructureKhr,1),Binding(1,DescriptorType.UniformBuffer,1),
            Binding(2,DescriptorType.UniformBuffer,1),Binding(3,DescriptorType.StorageBuffer,1),Binding(4,DescriptorType.StorageBuffer,1),
            Binding(5,DescriptorType.StorageBuffer,1),Binding(6,DescriptorType.StorageBuffer,1),Binding(7,DescriptorType.StorageBuffer,1),
            Binding(8,DescriptorType.StorageBuffer,1),Binding(9,DescriptorType.CombinedImageSampler,2),
            Binding(10,DescriptorType.CombinedImageSampler,(uint)materialImages.Length)};
        // The AO resolve is a compute dispatch over the scene set.
        for(int i=0;i<scene.Length;i++)scene[i].StageFlags|=ShaderStageFlags.ComputeBit;
        DescriptorSetLayoutCreateInfo info=new(){SType=StructureType.DescriptorSetLayoutCreateInfo,BindingCount=1,PBindings=&stage};
        _backend.CheckDeviceResult(v.CreateDescriptorSetLayout(d,info,null,out _layouts[0]),"create viewport RT stage set layout");
        // Creates two identical scene layouts (indices 1 and 2) from the same binding array while
        // it is pinned.
        fixed(DescriptorSetLayoutBinding* p=scene) for(int i=1;i<3;i++){
            info=new(){SType=StructureType.DescriptorSetLayoutCreateInfo,BindingCount=(uint)scene.Length,PBindings=p};
            _backend.CheckDeviceResult(v.CreateDescriptorSetLayout(d,info,null,out _layouts[i]),"create viewport RT scene set layout"); }
        // Sized for exactly the three sets allocated below. The two stage sets hold one storage
        // buffer each and the scene set holds six (bindings 3 to 8), giving 8. The image-sampler
        // count covers the two environment maps plus every material image.
        DescriptorPoolSize* sizes=stackalloc DescriptorPoolSize[]{new(DescriptorType.AccelerationStructureKhr,1),new(DescriptorType.UniformBuffer,2),
            new(DescriptorType.StorageBuffer,8),new(DescriptorType.CombinedImageSampler,(uint)(2+materialImages.Length))};
        DescriptorPoolCreateInfo pool=new(){SType=StructureType.DescriptorPoolCreateInfo,MaxSets=3,PoolSizeCount=4,PPoolSizes=sizes};
        _backend.CheckDeviceResult(v.CreateDescriptorPool(d,pool,null,out _descriptorPool),"create viewport RT descriptor pool");
        // Allocates sets from layouts 0, 0 and 1; layout 2 is used only by the pipeline layout.
        DescriptorSetLayout* layouts=stackalloc DescriptorSetLayout[]{_layouts[0],_layouts[0],_layouts[1]};
        DescriptorSetAllocateInfo allocate=new(){SType=StructureType.DescriptorSetAllocateInfo,DescriptorPool=_descriptorPool,DescriptorSetCount=3,PSetLayouts=layouts};
        fixed(DescriptorSet* sets=_sets)_backend.CheckDeviceResult(v.AllocateDescriptorSets(d,&allocate,sets),"allocate viewport RT descriptor sets");
        WriteBuffer(_sets[0],0,_ground);WriteBuffer(_sets[1],0,_aoAccumulation);
        // Copied to a local so its address can be stored in the acceleration-structure write
        // chained through PNext.
        var tlas=_scene.Tlas;
        WriteDescriptorSetAccelerationStructureKHR asInfo=new(){SType=StructureType.WriteDescriptorSetAccelerationStructureKhr,AccelerationStructureCount=1,PAccelerationStructures=&tlas};
        WriteDescriptorSet w=new(){SType=StructureType.WriteDescriptorSet,PNext=&asInfo,DstSet=_sets[2],DstBinding=0,DescriptorType=DescriptorType.AccelerationStructureKhr,DescriptorCount=1};
        v.UpdateDescriptorSets(d,1,&w,0,null);
        WriteBuffer(_sets[2],1,_camera,DescriptorType.UniformBuffer);WriteBuffer(_sets[2],2,_uniform,DescriptorType.UniformBuffer);WriteBuffer(_sets[2],3,_clippers);
        WriteBuffer(_sets[2],4,_scene.InstanceBuffer!);WriteBuffer(_sets[2],5,_scene.MaterialsBuffer!);
        WriteBuffer(_sets[2],6,_ground);WriteBuffer(_sets[2],7,_aoAccumulation);WriteBuffer(_sets[2],8,_aoResolved);
        WriteImages(_sets[2],9,environmentImages);
        // With no material images, binding 10 has zero descriptors and nothing is written.
        if(materialImages.Length>0)WriteImages(_sets[2],10,materialImages);
    }
    unsafe void CreatePipelineAndSbt() {
        string[] stages={"VulkanViewportGround.rgen","VulkanViewportAo.rgen","VulkanViewportSurface.rmiss","VulkanViewportVisibility.rmiss","VulkanViewportReflection.rchit","VulkanViewportSurface.rahit","VulkanViewportVisibility.rahit"};
        ShaderStageFlags[] flags={ShaderStageFlags.RaygenBitKhr,ShaderStageFlags.RaygenBitKhr,ShaderStageFlags.MissBitKhr,ShaderStageFlags.MissBitKhr,ShaderStageFlags.ClosestHitBitKhr,ShaderStageFlags.AnyHitBitKhr,ShaderStageFlags.AnyHitBitKhr};
        ShaderModule[] modules=new ShaderModule[stages.Length]; nint entry=Marshal.StringToHGlobalAnsi("main");
        try {
            PipelineShaderStageCreateInfo* stageInfos=stackalloc PipelineShaderStageCreateInfo[stages.Length];
            // With bindless enabled, ".bindless" goes before the extension, so
            // "VulkanViewportGround.rgen" loads "Shaders/VulkanViewportGround.bindless.rgen.spv".
            for(int i=0;i<modules.Length;i++){string extension=Path.GetExtension(stages[i]);string shaderName=Path.GetFileNameWithoutExtension(stages[i])+(_bindless?".bindless":"")+extension+".spv";modules[i]=_backend.CreateViewportRtShaderModule(Path.Combine("Shaders",shaderName));
                stageInfos[i]=new PipelineShaderStageCreateInfo{SType=StructureType.PipelineShaderStageCreateInfo,Stage=flags[i],Module=modules[i],PName=(byte*)entry};}
            RayTracingShaderGroupCreateInfoKHR* groups=stackalloc RayTracingShaderGroupCreateInfoKHR[6];
            // Groups 0 to 3 are general groups for stages 0 to 3 (two ray-gen and two miss
            // shaders). Group 4 is a triangle hit group with closest-hit stage 4 and any-hit stage
            // 5. Group 5 is a triangle hit group with only any-hit stage 6.
            for(uint i=0;i<6;i++)groups[i]=new(){SType=StructureType.RayTracingShaderGroupCreateInfoKhr,Type=i<4?RayTracingShaderGroupTypeKHR.GeneralKhr:RayTracingShaderGroupTypeKHR.TrianglesHitGroupKhr,
                GeneralShader=i<4? i : uint.MaxValue,ClosestHitShader=i==4?4u:uint.MaxValue,AnyHitShader=i==4?5u:i==5?6u:uint.MaxValue,IntersectionShader=uint.MaxValue};
            PushConstantRange range=new(){StageFlags=RayStages,Size=16}; fixed(DescriptorSetLayout* layouts=_layouts)
            { PipelineLayoutCreateInfo info=new(){SType=StructureType.PipelineLayoutCreateInfo,SetLayoutCount=3,PSetLayouts=layouts,PushConstantRangeCount=1,PPushConstantRanges=&range}; _backend.CheckDeviceResult(_backend._vk.CreatePipelineLayout(_backend._device,info,null,out _pipelineLayout),"create viewport RT pipeline layout"); }
            var pipeline=new RayTracingPipelineCreateInfoKHR{SType=StructureType.RayTracingPipelineCreateInfoKhr,StageCount=(uint)modules.Length,PStages=stageInfos,GroupCount=6,PGroups=groups,MaxPipelineRayRecursionDepth=1,Layout=_pipelineLayout};
            // Creates the pipeline with no deferred operation and no pipeline cache.
            Pipeline createdPipeline=default; _backend.CheckDeviceResult(_backend.RtPipelineExtension.CreateRayTracingPipelines(_backend._device,default,default,1,&pipeline,null,&createdPipeline),"create viewport RT pipeline");_pipeline=createdPipeline;
            CreateSbt();
        } finally { foreach(var m in modules) if(m.Handle!=0)_backend._vk.DestroyShaderModule(_backend._device,m,null); Marshal.FreeHGlobal(entry); }
    }
    unsafe void CreateSbt() {
        // Each record is one group handle rounded up to the handle alignment. Each region must
        // start on the base alignment.
        var p=_backend.RtPipelineProperties; ulong handle=p.ShaderGroupHandleSize,stride=VulkanRtBlas.Align(handle,p.ShaderGroupHandleAlignment),align=p.ShaderGroupBaseAlignment;
        if(handle==0||stride>p.MaxShaderGroupStride||align==0)throw new NotSupportedException("Invalid RT shader-group alignment properties.");
        // Region offsets from an aligned base. For example, with handle 32, handle alignment 32
        // and base alignment 64, the stride is 32 and the offsets are: first ray-gen 0, second
        // ray-gen 64, miss 128, hit 192, end 256.
        ulong raygen=0,ground=VulkanRtBlas.Align(stride,align),miss=VulkanRtBlas.Align(ground+stride,align),hit=VulkanRtBlas.Align(miss+2*stride,align),offset=hit+2*stride;
        // Allocating align-1 extra bytes leaves room to round the buffer's device address up to
        // the base alignment; delta is how far that aligned base sits into the buffer.
        _sbt=new(_backend,checked(offset+align-1),BufferUsageFlags.ShaderBindingTableBitKhr,true);ulong regionBase=VulkanRtBlas.Align(_sbt.Address,align),delta=regionBase-_sbt.Address;
        byte[] handles=new byte[checked((int)(6*handle))],table=new byte[checked((int)_sbt.Size)];fixed(byte* q=handles)_backend.CheckDeviceResult(_backend.RtPipelineExtension.GetRayTracingShaderGroupHandles(_backend._device,_pipeline,0,6,(nuint)handles.Length,q),"read viewport RT shader-group handles");
        // Copies the six group handles in order into their records, shifted by delta so they land
        // on the aligned addresses.
        ulong[] groups={raygen,ground,miss,miss+stride,hit,hit+stride};for(int i=0;i<6;i++)System.Buffer.BlockCopy(handles,(int)((ulong)i*handle),table,(int)(delta+groups[i]),(int)handle);
        // Each ray-gen region covers one record; the miss and hit regions cover two records each.
        _sbt.Upload<byte>(table);_raygen[0]=Region(regionBase+raygen,stride,1);_raygen[1]=Region(regionBase+ground,stride,1);_miss=Region(regionBase+miss,stride,2);_hit=Region(regionBase+hit,stride,2);
    }
    unsafe void CreateAoResolvePipeline() {
        // The compute resolve shares the ray-tracing pipeline layout, so the scene set binds at
        // index 2 without another layout.
        ShaderModule module=_backend.CreateViewportRtShaderModule(Path.Combine("Shaders","VulkanViewportAoResolve.comp.spv")); nint entry=Marshal.StringToHGlobalAnsi("main");
        try { ComputePipelineCreateInfo pipeline=new(){SType=StructureType.ComputePipelineCreateInfo,Stage=new PipelineShaderStageCreateInfo{SType=StructureType.PipelineShaderStageCreateInfo,Stage=ShaderStageFlags.ComputeBit,Module=module,PName=(byte*)entry},Layout=_pipelineLayout}; Pipeline created=default; _backend.CheckDeviceResult(_backend._vk.CreateComputePipelines(_backend._device,default,1,&pipeline,null,&created),"create edge-aware viewport AO resolve pipeline");_aoResolvePipeline=created; }
        finally { Marshal.FreeHGlobal(entry); _backend._vk.DestroyShaderModule(_backend._device,module,null); }
    }
    /// <summary>
    /// Region size is stride times record count.
    /// </summary>
    static StridedDeviceAddressRegionKHR Region(ulong address,ulong stride,ulong count)=>new(){DeviceAddress=address,Stride=stride,Size=stride*count};
    unsafe void CreateCommands() {
        // The fence starts signalled, so SubmitCommand's reset before the first submission behaves
        // the same as on later ones.
        _commandPool=_backend.CreateRtPrivateCommandPool(); CommandBufferAllocateInfo ai=new(){SType=StructureType.CommandBufferAllocateInfo,CommandPool=_commandPool,Level=CommandBufferLevel.Primary,CommandBufferCount=1};CommandBuffer cb=default;_backend.CheckDeviceResult(_backend._vk.AllocateCommandBuffers(_backend._device,&ai,&cb),"allocate pooled viewport effects command");_command=cb; FenceCreateInfo fi=new(){SType=StructureType.FenceCreateInfo,Flags=FenceCreateFlags.SignaledBit};_backend.CheckDeviceResult(_backend._vk.CreateFence(_backend._device,fi,null,out _fence),"create viewport effects fence");
        // Timing is optional. A failed query-pool creation leaves the handle zero and timing
        // disabled, except device loss, which is rethrown.
        if(_timestampPeriod>0&&_timestampValidBits!=0) { QueryPoolCreateInfo query=new(){SType=StructureType.QueryPoolCreateInfo,QueryType=QueryType.Timestamp,QueryCount=2}; var status=_backend.ObserveDeviceResult(_backend._vk.CreateQueryPool(_backend._device,query,null,out _timestamps),"create viewport effects timestamp pool"); if(status!=Result.Success)_timestamps=default; if(status==Result.ErrorDeviceLost) _backend.CheckDeviceResult(status,"create viewport effects timestamp pool"); }
    }
    internal bool TrySubmitTile(bool ao,uint x,uint y,uint width,uint height,uint sample,uint samplesPerPixel=1)
        =>TrySubmitTileBatch(ao,new(x,y,width,height,height),sample,samplesPerPixel);
    internal unsafe bool TrySubmitTileBatch(bool ao,ViewportEffectsTileBatch batch,uint sample,uint samplesPerPixel=1)
    {
        // The argument and state checks below either throw or return false before anything is
        // recorded, so a rejected call changes no state.
        ObjectDisposedException.ThrowIf(_disposed,this);uint maxSamples=ao?4096u:MaxGroundSamplesPerDispatch;
        if(samplesPerPixel==0||samplesPerPixel>maxSamples)throw new ArgumentOutOfRangeException(nameof(samplesPerPixel),
            "AO supports 1..4096 samples per dispatch; shadows/reflections support 1..8.");
        // The sum is uint arithmetic under checked, so a range ending past uint.MaxValue throws
        // OverflowException.
        ulong sampleEnd=checked(sample+samplesPerPixel);
        // A lost device is terminal; report no submission instead of throwing. Use after a
        // terminal publication still fails deterministically.
        if(_backend.IsDeviceLost)return false; if(_ground==null||_aoResolved==null)throw new InvalidOperationException("A terminal viewport-effects result has already been published.");if(ao?!_traceAo:!_traceGround)throw new InvalidOperationException("Cannot trace a disabled viewport effect into its header-only neutral buffer.");
        // A busy command buffer, a pending publish or an empty batch is a silent no-op that
        // returns false.
        if(_submitted||_publishing||batch.Width==0||batch.Height==0)return false;
        uint maxDispatchInvocations=_backend.RtPipelineProperties.MaxRayDispatchInvocationCount;
        batch.Validate(_parameters.Dimensions.X,_parameters.Dimensions.Y,maxDispatchInvocations);
        return _backend.TryRunRtSubmission(()=>
        {
        BeginCommand();
        // The first trace batch also clears the outputs and writes their headers, ahead of the
        // trace commands in the same buffer.
        if(!_initialized){InitializeOutputs();_initialized=true;}
        uint pushedSample=sample;
        _backend._vk.CmdPushConstants(_command,_pipelineLayout,RayStages,0,16,&pushedSample);
        // The stage set at index 0 selects the output (ground for set 0, AO accumulation for set
        // 1); the scene set binds at index 1.
        _backend._vk.CmdBindPipeline(_command,PipelineBindPoint.RayTracingKhr,_pipeline);var sets=new[]{_sets[ao?1:0],_sets[2]};
        fixed(DescriptorSet* sp=sets)_backend._vk.CmdBindDescriptorSets(_command,PipelineBindPoint.RayTracingKhr,_pipelineLayout,0,2,sp,0,null);
        StridedDeviceAddressRegionKHR r=new(){ DeviceAddress=_raygen[ao?1:0].DeviceAddress,Stride=_raygen[0].Stride,Size=_raygen[0].Stride };
        foreach(ViewportEffectsTileSegment segment in batch.Segments)
        {
            _backend.RtPipelineExtension.CmdTraceRays(_command,in r,in _miss,in _hit,in _raygen[1],segment.Width,segment.Height,1);
        }
        // Counters and _samples change only after the submission succeeds; AoSampleSlotCount
        // counts pixels times samplesPerPixel.
        SubmitCommand();_pendingTraceBatch=true;TileBatchSubmissionCount++;checked{TileDispatchCount+=batch.SegmentCount;AoPixelLaunchCount+=ao?batch.PixelCount:0;GroundPixelLaunchCount+=ao?0:batch.PixelCount;AoSampleSlotCount+=ao?batch.PixelCount*samplesPerPixel:0;}_samples=(uint)sampleEnd;
        });
    }
    unsafe void InitializeOutputs() {
        // Zeroes the whole ground and accumulation buffers, including the headers, which are
        // rewritten below.
        _backend._vk.CmdFillBuffer(_command, _ground.Buffer, 0, _ground.Size, 0);
        _backend._vk.CmdFillBuffer(_command, _aoAccumulation.Buffer, 0, _aoAccumulation.Size, 0);
        // The resolved AO buffer is filled with a nonzero 32-bit pattern instead of zero.
        _backend._vk.CmdFillBuffer(_command, _aoResolved.Buffer, 0, _aoResolved.Size, 0x3F800000);
        // The fills and the header updates are both transfer writes; this barrier keeps the fill
        // from landing after the header.
        MemoryBarrier(AccessFlags.TransferWriteBit,AccessFlags.TransferWriteBit,
            PipelineStageFlags.TransferBit,PipelineStageFlags.TransferBit);
        // Even a disabled effect's header-only buffer gets a header, with its enabled field 0.
        ViewportEffectsBufferHeader groundHeader=Header(_traceGround),aoHeader=Header(_traceAo);
        _backend._vk.CmdUpdateBuffer(_command,_ground.Buffer,0,16,&groundHeader);_backend._vk.CmdUpdateBuffer(_command,_aoAccumulation.Buffer,0,16,&aoHeader);_backend._vk.CmdUpdateBuffer(_command,_aoResolved.Buffer,0,16,&aoHeader);
    }
    /// <summary>
    /// The header carries the width, height, State.Y, and 1 or 0 for enabled.
    /// </summary>
    ViewportEffectsBufferHeader Header(bool enabled)=>new(){ExtentGeneration=new(_parameters.Dimensions.X,_parameters.Dimensions.Y,_parameters.State.Y,enabled?1u:0)};
    // True when the terminal fence for the whole batch has signalled and outputs may be read or
    // published. Never waits: the caller owns CPU scheduling from this predicate.
    internal bool Poll() { if(_backend.IsDeviceLost){AbandonLostSubmission();return true;}return _submitted?CompleteSubmittedWork(_backend.PollRtFence(_fence),"poll viewport effect tile"):true; }
    // Optional, explicit bounded wait.
    internal bool WaitForCompletion(ulong timeoutNanoseconds=20_000_000UL) { if(_backend.IsDeviceLost){AbandonLostSubmission();return true;}return _submitted?CompleteSubmittedWork(_backend.WaitRtFence(_fence,timeoutNanoseconds),"wait for viewport effect tile"):true; }
    /// <summary>
    /// Returns true once the in-flight work is finished or abandoned, and false while the fence is
    /// still pending; any other error throws from CheckDeviceResult.
    /// </summary>
    unsafe bool CompleteSubmittedWork(Result status,string operation) {
        if(status==Result.ErrorDeviceLost||_backend.IsDeviceLost){AbandonLostSubmission();return true;}
        if(status==Result.Timeout||status==Result.NotReady) return false; _backend.CheckDeviceResult(status,operation);_submitted=false;
        // The tick difference is masked to the counter width to absorb wraparound. For example,
        // with 36 valid bits, ts0 = 2^36-10 and ts1 = 5 give 15 ticks, which is multiplied by the
        // period in nanoseconds and divided by 1,000,000 for milliseconds.
        if(_timestamps.Handle!=0){ ulong* ts=stackalloc ulong[2]; var query=_backend.ObserveDeviceResult(_backend._vk.GetQueryPoolResults(_backend._device,_timestamps,0,2,2*sizeof(ulong),ts,sizeof(ulong),QueryResultFlags.Result64Bit),"read viewport effects timestamps"); if(query==Result.ErrorDeviceLost||_backend.IsDeviceLost){AbandonLostSubmission();return true;} if(query==Result.Success){ ulong mask=_timestampValidBits>=64?ulong.MaxValue:(1UL<<(int)_timestampValidBits)-1; ulong delta=(ts[1]-ts[0])&mask;LastGpuMilliseconds=delta*_timestampPeriod/1_000_000.0;if(_pendingTraceBatch)TotalTraceGpuMilliseconds+=LastGpuMilliseconds;} }
        _pendingTraceBatch=false;
        // A completed publish replaces any earlier result the caller never took, disposing it
        // first.
        if(_publishing){ _publishing=false;_completedResult?.Dispose();
            // A detaching publish hands the working ground and resolved-AO buffers to the result
            // with no pool; nulling them makes later submissions and publishes throw.
            if(_detachWorkingOutputs){_completedResult=new(_ground,_aoResolved,_parameters.Dimensions.X,_parameters.Dimensions.Y,_parameters.State.Y,_samples,null);_ground=null;_aoResolved=null;_detachWorkingOutputs=false;}
            else{_completedResult=_pendingResult;_pendingResult=null;}}
        return true;
    }
    void AbandonLostSubmission()
    {
        // The device is already gone; never wait for the fence here.
        _pendingTraceBatch=false;_submitted=false;_publishing=false;_detachWorkingOutputs=false;
        // Only unregisters the fence; it is not waited on or destroyed here.
        if(_fence.Handle!=0)_backend.UnregisterRtFence(_fence);
        // Results from a lost device are discarded rather than handed out.
        _pendingResult?.Dispose();_pendingResult=null;_completedResult?.Dispose();_completedResult=null;
    }
    // Submits the handoff of the accumulated outputs to a published result; AO is resolved
    // first when requested.
    internal bool TryPublish()=>TryPublish(resolveAo:true);
    /// <summary>
    /// Requires at least one trace batch (_initialized) and an idle command buffer; otherwise it
    /// returns false.
    /// </summary>
    internal unsafe bool TryPublish(bool resolveAo,bool detachWorkingOutputs=false) {
        ObjectDisposedException.ThrowIf(_disposed,this);
        // Device loss is reported as no publication rather than an error.
        if(_backend.IsDeviceLost)return false; if(_ground==null||_aoResolved==null)throw new InvalidOperationException("A terminal viewport-effects result has already been published.");if(_submitted||_publishing||!_initialized)return false;
        return _backend.TryRunRtSubmission(()=>
        {
            VulkanRtBuffer ground=null,ao=null;
            try{
                // A non-detaching publish rents a destination pair and wraps it at once in the
                // pending result that refers to the pool, so failure cleanup can dispose them as
                // one.
                if(!detachWorkingOutputs)(ground,ao)=_outputPool.Rent();
                if(!detachWorkingOutputs)_pendingResult=new(ground,ao,_parameters.Dimensions.X,_parameters.Dimensions.Y,
                    _parameters.State.Y,_samples,_outputPool);
            BeginCommand();
            // The resolve runs only when AO was enabled at construction (so the pipeline exists)
            // and the caller asks for it.
            if(_aoResolvePipeline.Handle!=0&&resolveAo)
            {
                // Makes the ray-traced AO accumulation writes visible to the compute resolve,
                // which reads and writes the scene buffers.
                MemoryBarrier(AccessFlags.ShaderWriteBit,AccessFlags.ShaderWriteBit|AccessFlags.ShaderReadBit,
                    PipelineStageFlags.RayTracingShaderBitKhr,PipelineStageFlags.ComputeShaderBit);
                _backend._vk.CmdBindPipeline(_command,PipelineBindPoint.Compute,_aoResolvePipeline);
                var set=_sets[2];_backend._vk.CmdBindDescriptorSets(_command,PipelineBindPoint.Compute,
                    _pipelineLayout,2,1,&set,0,null);
                // One workgroup per 8x8 pixel block, rounded up; 1920x1080 dispatches 240 by 135
                // groups.
                _backend._vk.CmdDispatch(_command,(_parameters.Dimensions.X+7)/8,(_parameters.Dimensions.Y+7)/8,1);
            }
            if(detachWorkingOutputs)
                // Detached outputs are read by fragment shaders after all prior writes.
                MemoryBarrier(AccessFlags.ShaderWriteBit|AccessFlags.TransferWriteBit,AccessFlags.ShaderReadBit,
                    PipelineStageFlags.RayTracingShaderBitKhr|PipelineStageFlags.ComputeShaderBit|PipelineStageFlags.TransferBit,PipelineStageFlags.FragmentShaderBit);
            else
            {
                // Waits for tracing and resolve writes before copying the working buffers into the
                // rented ones.
                MemoryBarrier(AccessFlags.ShaderWriteBit,AccessFlags.TransferReadBit,
                    PipelineStageFlags.RayTracingShaderBitKhr|PipelineStageFlags.ComputeShaderBit,
                    PipelineStageFlags.TransferBit);
                // Each copy covers the size of the rented destination buffer.
                BufferCopy copy=new(){Size=ground.Size};
                _backend._vk.CmdCopyBuffer(_command,_ground.Buffer,ground.Buffer,1,&copy);
                copy.Size=ao.Size;
                _backend._vk.CmdCopyBuffer(_command,_aoResolved.Buffer,ao.Buffer,1,&copy);
                // Copied outputs are read by fragment shaders after the transfer.
                MemoryBarrier(AccessFlags.TransferWriteBit,AccessFlags.ShaderReadBit,
                    PipelineStageFlags.TransferBit,PipelineStageFlags.FragmentShaderBit);
            }
            // The result is not visible until CompleteSubmittedWork sees the fence and moves it to
            // _completedResult.
            SubmitCommand();_publishing=true;_detachWorkingOutputs=detachWorkingOutputs;
            }
            catch{ if(!_submitted){ if(_pendingResult!=null)_pendingResult.Dispose();else {ground?.Dispose();ao?.Dispose();} _pendingResult=null; } throw; }
        });
    }
    /// <summary>
    /// Hands ownership of the completed result to the caller and clears it; returns null when
    /// nothing is ready or the device is lost.
    /// </summary>
    internal VulkanViewportEffectsResult TakePublishedResult() { if(_backend.IsDeviceLost){AbandonLostSubmission();return null;}var result=_completedResult;_completedResult=null;return result; }
    /// <summary>
    /// Resetting LastGpuMilliseconds marks the new submission as not yet timed; it is set again
    /// when the timestamps are read.
    /// </summary>
    unsafe void BeginCommand() { LastGpuMilliseconds=0;
        _backend.CheckDeviceResult(_backend._vk.ResetCommandBuffer(_command,0),"reset viewport effects command");CommandBufferBeginInfo bi=new(){SType=StructureType.CommandBufferBeginInfo,Flags=CommandBufferUsageFlags.OneTimeSubmitBit};
        _backend.CheckDeviceResult(_backend._vk.BeginCommandBuffer(_command,bi),"begin viewport effects command");
        // The query pool is reset inside the command buffer before timestamp 0 is written at the
        // start.
        if(_timestamps.Handle!=0){_backend._vk.CmdResetQueryPool(_command,_timestamps,0,2);_backend._vk.CmdWriteTimestamp(_command,PipelineStageFlags.TopOfPipeBit,_timestamps,0);}
    }
    /// <summary>
    /// The fence must be reset before each submit, because completion is detected by its signalled
    /// state.
    /// </summary>
    unsafe void SubmitCommand() { if(_timestamps.Handle!=0)_backend._vk.CmdWriteTimestamp(_command,PipelineStageFlags.BottomOfPipeBit,_timestamps,1);_backend.CheckDeviceResult(_backend._vk.EndCommandBuffer(_command),"end viewport effects command");_backend.CheckDeviceResult(_backend._vk.ResetFences(_backend._device,1,_fence),"reset viewport effects fence");var cb=_command;SubmitInfo si=new(){SType=StructureType.SubmitInfo,CommandBufferCount=1,PCommandBuffers=&cb};
        // Registering the fence with the backend comes after the submit succeeds; it is
        // unregistered on device loss and in Dispose.
        _backend.CheckDeviceResult(_backend.SubmitGraphicsQueue(in si,_fence),"submit viewport effects work");_submitted=true;_backend.RegisterRtFence(_fence);
    }
    /// <summary>
    /// A global memory barrier with no buffer or image ranges, recorded into the shared command
    /// buffer.
    /// </summary>
    unsafe void MemoryBarrier(AccessFlags sourceAccess,AccessFlags destinationAccess,PipelineStageFlags sourceStage,PipelineStageFlags destinationStage) { MemoryBarrier barrier=new(){SType=StructureType.MemoryBarrier,SrcAccessMask=sourceAccess,DstAccessMask=destinationAccess};_backend._vk.CmdPipelineBarrier(_command,sourceStage,destinationStage,0,1,&barrier,0,null,0,null); }
    /// <summary>
    /// Repeated calls do nothing. If work is still pending, it throws before setting _disposed, so
    /// the caller can retry later.
    /// </summary>
    public unsafe void Dispose() { if(_disposed)return;
        if(_backend.IsDeviceLost) AbandonLostSubmission();
        else if(_submitted&&!Poll()) throw new InvalidOperationException("Viewport RT resources cannot be disposed until their private fence completes.");
        _disposed=true;
        // Results are disposed before the pool that the pooled results refer to.
        _completedResult?.Dispose();_pendingResult?.Dispose();_outputPool?.Dispose();
        if(_fence.Handle!=0){_backend.UnregisterRtFence(_fence);_backend._vk.DestroyFence(_backend._device,_fence,null);}
        // Destroying the command pool also frees its command buffer; destroying the descriptor
        // pool also frees the three sets.
        if(_commandPool.Handle!=0)_backend._vk.DestroyCommandPool(_backend._device,_commandPool,null);
        if(_timestamps.Handle!=0)_backend._vk.DestroyQueryPool(_backend._device,_timestamps,null); if(_pipeline.Handle!=0)_backend._vk.DestroyPipeline(_backend._device,_pipeline,null);
        if(_aoResolvePipeline.Handle!=0)_backend._vk.DestroyPipeline(_backend._device,_aoResolvePipeline,null);
        if(_pipelineLayout.Handle!=0)_backend._vk.DestroyPipelineLayout(_backend._device,_pipelineLayout,null);
        if(_descriptorPool.Handle!=0)_backend._vk.DestroyDescriptorPool(_backend._device,_descriptorPool,null);
        foreach(var l in _layouts)if(l.Handle!=0)_backend._vk.DestroyDescriptorSetLayout(_backend._device,l,null);
        // The scene lease is released last, after every buffer and descriptor that referenced the
        // scene.
        _sbt?.Dispose();_camera?.Dispose();_uniform?.Dispose();_clippers?.Dispose();_ground?.Dispose();_aoAccumulation?.Dispose();_aoResolved?.Dispose();_sceneLease.Dispose();
    }

}
