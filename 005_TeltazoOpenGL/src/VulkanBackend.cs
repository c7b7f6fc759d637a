/*
 * Holds the core state of a Vulkan renderer: instance, device, queues, swapchain, offscreen
 * targets, and the ray-tracing, picking and capture resources. It also provides the shared helpers
 * that coordinate GPU work around that state. A single lease slot, _activeGpuWork, lets only one
 * piece of GPU work own the device at a time. A resource mutation takes that lease, waits on the
 * in-flight fence under _frameLifecycleSync, discards recorded graphics commands, and only then
 * runs the caller's action. Queue submission, presentation and device-idle waits share one host
 * lock and report device loss without touching the queue. Buffer helpers pair a Vulkan buffer with
 * an allocator allocation, and copies go through a one-shot command buffer whose fence wait logs
 * progress while it is slow.
 */
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.ExceptionServices;
using System.Drawing;
using Silk.NET.Core;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Buffer = Silk.NET.Vulkan.Buffer;
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Threading;
using Silk.NET.Vulkan.Extensions.KHR;

namespace Teltazo.OpenGL
{
    public partial class VulkanBackend
    {
        public Vk _vk;
        private Instance _instance;
        public PhysicalDevice _physicalDevice;
        public Device _device;
        public Queue _graphicsQueue;
        private Queue _presentQueue;
        private uint _graphicsFamily;
        private uint _presentFamily;
        private SurfaceKHR _surface;
        private SwapchainKHR _swapchain;
        private Format _swapchainImageFormat;
        public Extent2D _swapchainExtent;
        internal RenderPass _renderPass;
        public CommandPool _commandPool;
        private CommandPool _transferCommandPool;  // Separate pool for transfer/staging operations
        private Silk.NET.Vulkan.Semaphore _imageAvailableSemaphore;
        /// <summary>
        /// Waited on with no timeout before every resource mutation, so the action never runs while
        /// the previously submitted frame may still be executing.
        /// </summary>
        public Fence _inFlightFence;
        /// <summary>
        /// Shared by all one-shot submissions. It is reset before each submit and waited on
        /// afterward, always under _oneShotSync.
        /// </summary>
        private Fence _oneShotFence;
        public uint _currentFrame;
        public int _viewportWidth;
        public int _viewportHeight;
        private int _uiViewportWidth;
        private int _uiViewportHeight;
        private bool _disposed;
        private VulkanSamplerCache _materialSamplerCache;
        public VulkanMemoryAllocator BufferAllocator { get; private set; }
        public VulkanMemoryAllocator ImageAllocator { get; private set; }
        /// <summary>
        /// Only these two 8-bit sRGB formats count; any other swapchain format, including other
        /// sRGB formats, reports false.
        /// </summary>
        internal bool UsesSrgbSwapchain =>
            _swapchainImageFormat == Format.B8G8R8A8Srgb ||
            _swapchainImageFormat == Format.R8G8B8A8Srgb;
        internal bool MemoryBudgetSupported { get; private set; }

        /// <summary>
        /// Incremented after each successful graphics-queue submission. Fence diagnostics compare
        /// the value seen when a wait began with the latest value.
        /// </summary>
        private long _graphicsSubmissionSerial;
        /// <summary>
        /// Handle of the fence passed with the most recent successful graphics submission; it is
        /// read only for diagnostics.
        /// </summary>
        private ulong _lastSubmittedFence;

        /// <summary>
        /// Single ownership slot for GPU work: null means free. It changes only by compare-exchange
        /// in TryAcquireGpuWork and ReleaseGpuWork.
        /// </summary>
        private GpuWorkLease? _activeGpuWork;

        /// <summary>
        /// Never waits. It fails when the backend is disposed, the device is lost, or any lease
        /// already occupies the slot. A new lease object is made on every attempt, so a release can
        /// be matched by reference.
        /// </summary>
        private bool TryAcquireGpuWork(GpuWorkKind kind, out GpuWorkLease? lease)
        {
            if (_disposed || IsDeviceLost)
            {
                lease = null;
                return false;
            }

            var candidate = new GpuWorkLease(kind);
            // Installs the candidate only if the slot is still null; a non-null previous value
            // means another owner holds it, and the candidate is dropped.
            if (Interlocked.CompareExchange(ref _activeGpuWork, candidate, null) is not null)
            {
                lease = null;
                return false;
            }

            lease = candidate;
            return true;
        }

        /// <summary>
        /// Clears the slot only when the given lease is the current owner; otherwise it throws and
        /// leaves the slot untouched.
        /// </summary>
        private void ReleaseGpuWork(GpuWorkLease lease)
        {
            if (!ReferenceEquals(Interlocked.CompareExchange(
                    ref _activeGpuWork,
                    null,
                    lease),
                lease))
            {
                throw new InvalidOperationException(
                    $"Cannot release {lease.Kind} GPU work because it is not the active owner.");
            }

            // Wakes threads blocked in RunAfterGpuIdleBeforeFrameRecording so they retry at once
            // instead of sitting out their 50 ms wait.
            lock (_gpuWorkCompletionSync)
                Monitor.PulseAll(_gpuWorkCompletionSync);
        }

        private GpuWorkLease? _rasterGpuWork;
        /// <summary>
        /// Nonzero means a raster frame has been requested; HasPendingRasterFrame reads it with a
        /// volatile read.
        /// </summary>
        private int _rasterFrameRequested;
        private SwapchainResizeRequest? _pendingResize;

        public VulkanHeapTracker heapTracker;
        private ulong _frameSerial;
        private const int DeferredFreeFrameLag = 3;
        private KhrSurface _khrSurface;
        private KhrSwapchain _khrSwapchain;
        private KhrAccelerationStructure _khrAccelerationStructure;
        private KhrRayTracingPipeline _khrRayTracingPipeline;
        private bool _rayTracingSupported;
        private bool _samplerMirrorClampToEdgeSupported;
        private bool _bindlessMaterialTexturesSupported;
        private const uint RequestedBindlessMaterialTextureCount = 4096u;

        /// <summary>
        /// True when some work holds the lease and the current thread is not inside synchronized
        /// frame preparation.
        /// </summary>
        public bool IsFrameRecording =>
            Volatile.Read(in _activeGpuWork) is not null &&
            !IsFramePreparationSynchronized;

        public bool HasPendingRasterFrame =>
            Volatile.Read(in _rasterFrameRequested) != 0;

        /// <summary>
        /// Returns true only after the action has run. It returns false without running it if the
        /// lease is taken, the fence wait reports device loss, or the command reset fails. Fence
        /// failures other than device loss throw.
        /// </summary>
        internal bool TryRunBeforeFrameRecording(Action action)
        {
            ArgumentNullException.ThrowIfNull(action);

            if (!TryAcquireGpuWork(GpuWorkKind.ResourceMutation, out var lease))
                return false;

            try
            {
                // Holding _frameLifecycleSync keeps the fence wait, the command reset and the
                // action together as one step relative to other code that takes this lock.
                lock (_frameLifecycleSync)
                {
                    var fenceResult = _vk.WaitForFences(
                        _device,
                        1,
                        _inFlightFence,
                        true,
                        ulong.MaxValue);
                    // Device loss is turned into a false return rather than an exception, matching
                    // the lease-failure path.
                    var observedFenceResult = ObserveDeviceResult(
                        fenceResult,
                        "wait before resource mutation");
                    if (observedFenceResult == Result.ErrorDeviceLost)
                        return false;
                    if (fenceResult != Result.Success)
                        throw new Exception($"Failed waiting for in-flight fence before resource mutation: {fenceResult}");

                    // Recorded graphics commands are discarded before the action runs. A false
                    // result ends the call without running the action.
                    if (!ResetRecordedGraphicsCommands(
                            "reset graphics commands before resource mutation"))
                        return false;

                    action();
                    return true;
                }
            }
            finally
            {
                // The lease is non-null here because acquisition succeeded, and releasing in
                // finally frees the slot even when the action throws.
                ReleaseGpuWork(lease!);
            }
        }

        /// <summary>
        /// Runs the action at once when this thread is already in synchronized frame preparation.
        /// Otherwise it loops until TryRunBeforeFrameRecording succeeds. Once the backend is
        /// disposed or the device is lost, it returns without running the action.
        /// </summary>
        internal void RunAfterGpuIdleBeforeFrameRecording(Action action)
        {
            ArgumentNullException.ThrowIfNull(action);

            if (_disposed || IsDeviceLost)
                return;
            if (IsFramePreparationSynchronized)
            {
                action();
                return;
            }

            while (!_disposed && !IsDeviceLost)
            {
                lock (_gpuWorkCompletionSync)
                {
                    var activeWork = Volatile.Read(in _activeGpuWork);
                    if (activeWork is not null)
                    {
                        // Waiting here would never end, because this thread would have to release
                        // its own lease; throwing turns that deadlock into an error.
                        if (activeWork.OwnerThreadId ==
                            Environment.CurrentManagedThreadId)
                        {
                            throw new InvalidOperationException(
                                $"Cannot mutate GPU resources while this thread owns {activeWork.Kind} GPU work.");
                        }

                        // The 50 ms timeout bounds each wait even when no pulse arrives, and the
                        // loop then re-checks disposal and device loss.
                        Monitor.Wait(_gpuWorkCompletionSync, millisecondsTimeout: 50);
                        continue;
                    }
                }

                // Another thread can take the lease between the check above and this acquire; a
                // false result just repeats the loop.
                if (TryRunBeforeFrameRecording(action))
                    return;
            }
        }

        /// <summary>
        /// Monitor.IsEntered reports whether the calling thread holds the lock, so this is true
        /// only on the thread that entered _frameLifecycleSync outside the render loop.
        /// </summary>
        internal bool IsFramePreparationSynchronized =>
            Monitor.IsEntered(_frameLifecycleSync) && !_inRenderLoop;

        public bool SsaoEnabled
        {
            // Setting true has no visible effect until an SSAO manager exists; until then this
            // reads false.
            get => _ssaoEnabled && _ssaoManager is not null;
            set => _ssaoEnabled = value;
        }

        private SSAOManager? _ssaoManager;
        private bool _ssaoEnabled = false;

        public float SsaoRadius
        {
            get => _ssaoManager?.Resources.Radius ?? _ssaoRadius;
            set
            {
                // Non-finite or non-positive values become 1: -2 gives 1, NaN gives 1, and 0.5 is
                // kept. The getter prefers the manager's copy once one exists.
                _ssaoRadius = float.IsFinite(value) && value > 0f ? value : 1f;
                if (_ssaoManager is not null)
                    _ssaoManager.Resources.Radius = _ssaoRadius;
            }
        }

        public float SsaoStrength
        {
            get => _ssaoStrength;
            // Finite values are clamped into 0..1, so 1.7 becomes 1 and -0.3 becomes 0. NaN and
            // both infinities become 1.
            set => _ssaoStrength = float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 1f;
        }

        public bool _mainRenderPassActive;

        // Offscreen depth image for the main render pass.
        private Silk.NET.Vulkan.Image _depthImage;
        private VulkanMemoryAllocation _depthImageAllocation;
        private ImageView _depthImageView;

        // Offscreen MSAA color target.
        private Image _colorImage;
        private VulkanMemoryAllocation _colorImageAllocation;
        private ImageView _colorImageView;


        // PUBLIC PROPERTIES
        // ===================================================================================

        public GraphicsAPI API => GraphicsAPI.Vulkan;

        // Ray Tracing
        public bool RayTracingSupported => _rayTracingSupported;

        /// <summary>
        /// True when the device advertises VK_KHR_sampler_mirror_clamp_to_edge and
        /// enables it on the logical device. Required for HalfMirrorClampToEdge-wrap
        /// material samplers.
        /// </summary>
        public bool SupportsSamplerMirrorClampToEdge => _samplerMirrorClampToEdgeSupported;

        public bool SupportsBindlessMaterialTextures => _bindlessMaterialTexturesSupported;

        internal uint MaxBindlessMaterialTextures => _maxBindlessMaterialTextures;

        public Sampler GetOrCreateMaterialSampler(VulkanSamplerKey key)
        {
            if (_disposed || _vk is null || _device.Handle == 0)
                throw new InvalidOperationException("Material samplers cannot be created after the Vulkan device has been disposed.");

            // The cache is created on first use and bound to this backend; the check above rejects
            // calls after disposal or before a device handle exists.
            _materialSamplerCache ??= new VulkanSamplerCache(this);
            return _materialSamplerCache.GetOrCreate(key);
        }

        public bool RayTradingEnabled => _rayTracingEnabled;

        private PhysicalDeviceRayTracingPipelinePropertiesKHR _rtPipelineProps;
        public bool _rtInitialized = false;

        private Image _rtStorageImage;
        private VulkanMemoryAllocation _rtStorageImageAllocation;
        private ImageView _rtStorageImageView;
        private bool _rtStorageImageLayoutInitialized;

        // RT pipeline resources
        private DescriptorSetLayout _rtDescriptorSetLayout;
        private DescriptorPool _rtDescriptorPool;
        private DescriptorSet _rtDescriptorSet;

        // Acceleration structures
        private AccelerationStructureKHR _rtBlas;
        private Silk.NET.Vulkan.Buffer _rtBlasBuffer;
        private VulkanMemoryAllocation _rtBlasAllocation;
        private AccelerationStructureKHR _rtTlas;
        private Silk.NET.Vulkan.Buffer _rtTlasBuffer;
        private VulkanMemoryAllocation _rtTlasAllocation;

        // RT geometry buffers
        private Silk.NET.Vulkan.Buffer _rtInstanceBuffer;
        private VulkanMemoryAllocation _rtInstanceAllocation;
        private Silk.NET.Vulkan.Buffer _rtVertexBuffer;
        private VulkanMemoryAllocation _rtVertexAllocation;
        private Silk.NET.Vulkan.Buffer _rtIndexBuffer;
        private VulkanMemoryAllocation _rtIndexAllocation;
        private Silk.NET.Vulkan.Buffer _rtNormalBuffer;
        private VulkanMemoryAllocation _rtNormalAllocation;

        // CPU-side mesh data.
        private float[] _rtLastVerticesCpu;
        private uint[] _rtLastIndicesCpu;
        private float[] _rtLastNormalsCpu;
        private string _rtObjPath;
        private string _rtMtlPath;

        // RT pipeline
        private PipelineLayout _rtPipelineLayout;
        private Pipeline _rtPipeline;

        // Shader Binding Table — 4 regions: raygen, miss, hit, callable.
        private Silk.NET.Vulkan.Buffer _rtSbtBuffer;
        private VulkanMemoryAllocation _rtSbtAllocation;
        private StridedDeviceAddressRegionKHR _rtSbtRaygenRegion;
        private StridedDeviceAddressRegionKHR _rtSbtMissRegion;
        private StridedDeviceAddressRegionKHR _rtSbtHitRegion;
        private StridedDeviceAddressRegionKHR _rtSbtCallableRegion;
        private float _rtSphereReflectivity;
        private float _rtSphereTransparency;
        private float _rtGroundReflectivity;
        private float _rtCheckerColor1R;
        private float _rtCheckerColor1G;
        private float _rtCheckerColor1B;

        // GPU picking resources.
        internal RenderPass _pickingRenderPass;
        private Framebuffer _pickingFramebuffer;
        private Image _pickingFaceIdImage;
        private VulkanMemoryAllocation _pickingFaceIdAllocation;
        private ImageView _pickingFaceIdView;
        private Image _pickingObjectIdImage;
        private VulkanMemoryAllocation _pickingObjectIdAllocation;
        private ImageView _pickingObjectIdView;
        private Image _pickingDepthImage;
        private VulkanMemoryAllocation _pickingDepthAllocation;
        private ImageView _pickingDepthView;
        private bool _pickingResourcesInitialized;

        // GPU readback staging.
        private Silk.NET.Vulkan.Buffer _pickingFaceIdStagingBuffer;
        private VulkanMemoryAllocation _pickingFaceIdStagingAllocation;
        private Silk.NET.Vulkan.Buffer _pickingObjectIdStagingBuffer;
        private VulkanMemoryAllocation _pickingObjectIdStagingAllocation;
        private ulong _pickingStagingCapacityBytes;

        // Debug messaging
        private static ExtDebugUtils? _debugUtils;
        private static DebugUtilsMessengerEXT _debugMessenger;

        public bool _inRenderLoop = false;

        private bool _rayTracingEnabled;
        private bool _wireframeEnabled;
        private bool _useSpritePoints = false;
        private CommandBuffer PickingReusableCommandBuffer;
        private bool haveBuffer = false;
        private bool _frameCaptureSupported;
        private bool _frameCaptureRequested;
        private byte[] _capturedFrame;
        private Buffer _frameCaptureBuffer;
        private VulkanMemoryAllocation _frameCaptureAllocation;
        private ulong _frameCaptureBytes;

        private uint _rtGraphicsQueueFamilyIndex;

        private string? _deviceLostStatus;

        // ===================================================================================
        // INITIALIZATION
        // ===================================================================================
        private const int AnimationEffectsIdleMilliseconds = 500;
        private EffectsState? _currentEffects;
        private BufferInfo _neutralViewportAo;
        private BufferInfo _viewportShadowControls;
        private VulkanViewportEffectsCompositor? _viewportCompositor;
        private ViewportEffectsCompositePushConstants _viewportCompositeConstants;
        private bool _drawViewportGround;
        private volatile bool _viewportEffectsStopping;
        private ViewportDeferredRepaint _viewportDeferredRepaint;
        private volatile bool _rasterSsaoRequested;
        private volatile bool _rasterSsaoInteracting;
        private volatile bool _viewportLayoutPending;
        private int _viewportAnimationHolds;
        private long _viewportAnimationIdleUntil;

        /// <summary>
        /// Wraps the Win32 window handle and initial size in a surface provider and delegates to
        /// the provider-based overload.
        /// </summary>
        public void Initialize(nint hwnd, int width, int height)
        {
            Initialize(new Win32VulkanSurfaceProvider(hwnd, width, height));
        }

        internal void Initialize(nint hwnd, int width, int height,
            bool enableValidation, bool enableGpuAssisted = false)
        {
            Initialize(new Win32VulkanSurfaceProvider(hwnd, width, height),
                enableValidation, enableGpuAssisted);
        }

        public int RtPrimarySamplesPerPixel
        {
            get => _rtPrimarySamplesPerPixel;
            // Clamped into 1..64, so 0 becomes 1 and 100 becomes 64.
            set => _rtPrimarySamplesPerPixel = Math.Clamp(value, 1, 64);
        }

        public int MsaaSamplesPerPixel
        {
            // Reports the requested count, which can differ from the _msaaSamples value currently
            // in use until targets are rebuilt.
            get => SampleCountToInt(_requestedMsaaSamples);
            set
            {
                var clamped = Math.Clamp(value, 1, 64);
                // The clamped value is mapped to a sample count by ResolveMsaaSampleCount. If that
                // yields the count already requested, nothing changes.
                var requested = ResolveMsaaSampleCount(clamped);
                if (requested == _requestedMsaaSamples)
                    return;

                _requestedMsaaSamples = requested;
                // Before a swapchain exists there are no targets to rebuild, so the count is
                // applied directly.
                if (_swapchain.Handle == 0)
                {
                    _msaaSamples = requested;
                    return;
                }

                // The resize rebuilds targets with the new sample count. Math.Max passes a
                // zero-sized UI viewport as 1.
                Resize(
                    Math.Max(1, _uiViewportWidth),
                    Math.Max(1, _uiViewportHeight));
            }
        }

        // ===================================================================================
        // SHARED HELPERS
        // ===================================================================================

        /// <summary>
        /// Throws Exception on Vulkan error.
        /// </summary>
        public static void ThrowOnError(Result result)
        {
            if (result != Result.Success)
            {
                throw new Exception($"Vulkan error: {result}");
            }
        }

        /// <summary>
        /// Only the exact string "1" enables it; "true", " 1", "0" and null all give false.
        /// </summary>
        internal static bool ShouldEnableGpuAssistedValidation(string setting) =>
            setting == "1";

        internal Result SubmitGraphicsQueue(in SubmitInfo submit, Fence fence)
        {
            // Vulkan requires host access to a queue to be externally synchronized. The same lock
            // guards presentation and device-idle waits, since the graphics and present queues may
            // be one queue.
            lock (_queueHostSync)
            {
                if (IsDeviceLost)
                    return Result.ErrorDeviceLost;

                var result = ObserveDeviceResult(
                    _vk.QueueSubmit(_graphicsQueue, 1, submit, fence),
                    "submit graphics queue work");
                // Fence and serial are recorded only on success, so diagnostics never point at a
                // submission that did not happen.
                if (result == Result.Success)
                {
                    Volatile.Write(ref _lastSubmittedFence, fence.Handle);
                    Interlocked.Increment(ref _graphicsSubmissionSerial);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns the present result after ObserveDeviceResult rather than throwing, so callers
        /// decide how to handle out-of-date or lost results.
        /// </summary>
        private Result PresentQueue(in PresentInfoKHR present)
        {
            lock (_queueHostSync)
            {
                if (IsDeviceLost)
                    return Result.ErrorDeviceLost;

                return ObserveDeviceResult(
                    _khrSwapchain.QueuePresent(_presentQueue, present),
                    "present viewport");
            }
        }

        internal Result WaitDeviceIdleSynchronized()
        {
            // vkDeviceWaitIdle needs every queue externally synchronized, which this shared lock
            // provides against the submit and present helpers.
            lock (_queueHostSync)
            {
                if (IsDeviceLost)
                    return Result.ErrorDeviceLost;
                return ObserveDeviceResult(
                    _vk.DeviceWaitIdle(_device),
                    "wait for device idle");
            }
        }

        /// <summary>
        /// Creates an exclusive-mode buffer whose memory must be host-visible and host-coherent and
        /// stays persistently mapped. A device already marked lost is reported through
        /// CheckDeviceResult before any Vulkan call.
        /// </summary>
        public unsafe void CreateHostVisibleBuffer(
            ulong size,
            BufferUsageFlags usage,
            out Buffer buffer,
            out VulkanMemoryAllocation allocation)
        {
            if (IsDeviceLost)
                CheckDeviceResult(Result.ErrorDeviceLost, "create host-visible buffer");

            var createInfo = new BufferCreateInfo
            {
                SType = StructureType.BufferCreateInfo,
                Size = size,
                Usage = usage,
                SharingMode = SharingMode.Exclusive
            };
            fixed (Buffer* bufferHandle = &buffer)
            {
                // Each counted creation pairs with a NoteDestroyBuffer call on the matching
                // destroy path.
                VulkanFrameCallCounters.NoteCreateBuffer();
                CheckDeviceResult(
                    _vk.CreateBuffer(_device, &createInfo, null, bufferHandle),
                    "create host-visible buffer");
            }

            try
            {
                allocation = BufferAllocator.AllocateAndBindBuffer(
                    buffer,
                    MemoryPropertyFlags.HostVisibleBit |
                        MemoryPropertyFlags.HostCoherentBit,
                    MemoryPropertyFlags.None,
                    persistentMap: true);
            }
            catch (VulkanException exception) when (
                exception.Result == Result.ErrorDeviceLost)
            {
                // On device loss during allocation, the new buffer is destroyed and the out handle
                // cleared before rethrowing, so the caller is never left holding it.
                ObserveDeviceResult(
                    Result.ErrorDeviceLost,
                    "allocate host-visible buffer memory");
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, buffer, null);
                buffer = default;
                throw;
            }
        }

        /// <summary>
        /// Returns the first memory-type index allowed by typeFilter whose flags include every
        /// requested property. With typeFilter 0b0110, index 0 is skipped, and index 1 wins if it
        /// has the flags. It throws when no type matches.
        /// </summary>
        public static uint FindMemoryType(Vk vk, PhysicalDevice physicalDevice, uint typeFilter, MemoryPropertyFlags properties)
        {
            vk.GetPhysicalDeviceMemoryProperties(physicalDevice, out var memProperties);

            for (uint i = 0; i < memProperties.MemoryTypeCount; i++)
            {
                // Bit i of typeFilter marks memory type i as acceptable for the resource.
                bool typeMatch = (typeFilter & (1u << (int)i)) != 0;
                bool propertyMatch = (memProperties.MemoryTypes[(int)i].PropertyFlags & properties) == properties;

                if (typeMatch && propertyMatch)
                    return i;
            }

            throw new Exception("Failed to find suitable memory type.");
        }

        public unsafe void UploadData<T>(
            VulkanMemoryAllocation allocation,
            Buffer buffer,
            ReadOnlySpan<T> data)
            where T : unmanaged
        {
            // Byte count is the element count times the marshalled size; three Vector4 values give
            // 3 × 16 = 48 bytes.
            var byteCount = (ulong)(data.Length * Marshal.SizeOf<T>());
            if (!allocation.IsValid)
                throw new InvalidOperationException("UploadData requires a valid allocation.");

            // A persistently mapped allocation is written through its existing pointer with no map
            // or unmap call.
            if (allocation.IsMapped)
            {
                fixed (T* source = data)
                {
                    System.Buffer.MemoryCopy(
                        source,
                        allocation.MappedPointer,
                        byteCount,
                        byteCount);
                }
                return;
            }

            // Otherwise only byteCount bytes at the allocation's offset are mapped, written and
            // unmapped again.
            void* mappedData;
            CheckDeviceResult(
                _vk.MapMemory(
                    _device,
                    allocation.Memory,
                    allocation.Offset,
                    byteCount,
                    0,
                    &mappedData),
                "map upload buffer memory");
            fixed (T* source = data)
            {
                System.Buffer.MemoryCopy(source, mappedData, byteCount, byteCount);
            }

            _vk.UnmapMemory(_device, allocation.Memory);
        }


        public unsafe void CreateBuffer(ulong size, BufferUsageFlags usage, MemoryPropertyFlags properties,
                                   out Buffer buffer, out VulkanMemoryAllocation allocation)
        {
            if (IsDeviceLost)
                CheckDeviceResult(Result.ErrorDeviceLost, "create buffer");

            BufferCreateInfo bufferInfo = new()
            {
                SType = StructureType.BufferCreateInfo,
                Size = size,
                Usage = usage,
                SharingMode = SharingMode.Exclusive
            };

            VulkanFrameCallCounters.NoteCreateBuffer();
            Result result = _vk.CreateBuffer(_device, in bufferInfo, null, out buffer);
            CheckDeviceResult(result, "create buffer");

            // Persistent mapping is requested only when the caller asked for host-visible memory;
            // device-local buffers stay unmapped.
            bool hostVisible = (properties & MemoryPropertyFlags.HostVisibleBit) != 0;
            try
            {
                allocation = BufferAllocator.AllocateAndBindBuffer(
                    buffer,
                    properties,
                    MemoryPropertyFlags.None,
                    persistentMap: hostVisible);
            }
            catch (VulkanException exception) when (
                exception.Result == Result.ErrorDeviceLost)
            {
                ObserveDeviceResult(
                    Result.ErrorDeviceLost,
                    "allocate buffer memory");
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, buffer, null);
                buffer = default;
                throw;
            }
        }

        /// <summary>
        /// Stages data through a temporary host-visible buffer and copies it to the start of the
        /// destination buffer. offset counts elements of data, not bytes in the destination: for a
        /// float array with offset 4 and size 16, elements 4 to 7 are copied.
        /// </summary>
        public unsafe void UploadBufferData<T>(T[] data, Buffer buffer, ulong size, int offset = 0) where T : unmanaged
        {
            CreateBuffer(size, BufferUsageFlags.TransferSrcBit, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit,
                         out var stagingBuffer, out var stagingAllocation);

            if (!stagingAllocation.IsMapped)
                throw new InvalidOperationException("Host-visible staging allocation must be mapped.");

            // Copies exactly size bytes from the array starting at element offset; size must not
            // exceed the byte length that remains after the offset.
            fixed (T* pData = data)
                System.Buffer.MemoryCopy(pData + offset, stagingAllocation.MappedPointer, (long)size, (long)size);

            // CopyBuffer returns only after the one-shot fence has signaled, so the GPU is done
            // reading the staging buffer by the time it is destroyed below.
            CopyBuffer(stagingBuffer, buffer, size);

            VulkanFrameCallCounters.NoteDestroyBuffer();
            _vk.DestroyBuffer(_device, stagingBuffer, null);
            FreeBufferAllocation(stagingAllocation);
        }

        public void CopyBuffer(Buffer srcBuffer, Buffer dstBuffer, ulong size)
        {
            // One-shot command buffers/fences are the only transfer context
            // shared by all command threads. Serialize the whole lifetime
            // so a caller cannot reset or free another caller's transfer work.
            lock (_oneShotSync)
                CopyBufferCore(srcBuffer, dstBuffer, size);
        }

        /// <summary>
        /// Records a single copy of size bytes from offset 0 in the source to offset 0 in the
        /// destination, submits it and waits, then frees the command buffer.
        /// </summary>
        private unsafe void CopyBufferCore(Buffer srcBuffer, Buffer dstBuffer, ulong size)
        {
            if (IsDeviceLost)
                CheckDeviceResult(Result.ErrorDeviceLost, "copy buffer");

            // The command buffer comes from the one-shot pool and is freed right after the
            // synchronous wait, so nothing from it outlives this call.
            CommandPool transientPool = GetOneShotCommandPool();

            var allocInfo = new CommandBufferAllocateInfo
            {
                SType = StructureType.CommandBufferAllocateInfo,
                Level = CommandBufferLevel.Primary,
                CommandPool = transientPool,
                CommandBufferCount = 1
            };

            CommandBuffer commandBuffer;
            CheckDeviceResult(
                _vk.AllocateCommandBuffers(_device, in allocInfo, &commandBuffer),
                "allocate buffer-copy command buffer");

            var beginInfo = new CommandBufferBeginInfo
            {
                SType = StructureType.CommandBufferBeginInfo,
                Flags = CommandBufferUsageFlags.OneTimeSubmitBit
            };
            CheckDeviceResult(
                _vk.BeginCommandBuffer(commandBuffer, &beginInfo),
                "begin buffer-copy command buffer");

            var copyRegion = new BufferCopy { Size = size };
            _vk.CmdCopyBuffer(commandBuffer, srcBuffer, dstBuffer, 1, &copyRegion);

            CheckDeviceResult(
                _vk.EndCommandBuffer(commandBuffer),
                "end buffer-copy command buffer");

            SubmitOneShotAndWait(commandBuffer, $"copy buffer ({size} bytes)");
            _vk.FreeCommandBuffers(_device, transientPool, 1, &commandBuffer);
        }

        /// <summary>
        /// When operation is omitted, CallerMemberName fills it with the caller's member name for
        /// the fence diagnostics. Taking _oneShotSync again from CopyBuffer is harmless because
        /// Monitor locks are reentrant on the same thread.
        /// </summary>
        private void SubmitOneShotAndWait(
            CommandBuffer commandBuffer,
            [CallerMemberName] string operation = "")
        {
            lock (_oneShotSync)
                SubmitOneShotAndWaitCore(
                    commandBuffer,
                    operation);
        }

        private unsafe void SubmitOneShotAndWaitCore(
            CommandBuffer commandBuffer,
            string operation)
        {
            if (IsDeviceLost)
                CheckDeviceResult(Result.ErrorDeviceLost, "submit one-shot work");
            EnsureOneShotFence();

            CommandBuffer bufferCopy = commandBuffer;
            var submit = new SubmitInfo
            {
                SType = StructureType.SubmitInfo,
                CommandBufferCount = 1,
                PCommandBuffers = &bufferCopy
            };

            // The fence must be unsignaled before it is handed to the submit, or the following
            // wait would return at once.
            var result = _vk.ResetFences(_device, 1, in _oneShotFence);
            CheckDeviceResult(result, "reset one-shot fence");
            result = SubmitGraphicsQueue(in submit, _oneShotFence);
            if (result != Result.Success)
            {
                // A failed submit leaves the just-reset fence unsignaled with nothing queued to
                // signal it. While the device is alive, it is returned to signaled before the
                // error is raised.
                if (!IsDeviceLost)
                    RestoreSignaledOneShotFence();
                CheckDeviceResult(result, "submit one-shot command buffer");
            }

            result = WaitForOneShotFence(commandBuffer, operation);
            // Device loss is raised through CheckDeviceResult; any other failure falls through to
            // the idle wait below.
            if (ObserveDeviceResult(result, "wait for one-shot fence") ==
                Result.ErrorDeviceLost)
            {
                CheckDeviceResult(result, "wait for one-shot fence");
            }
            if (result != Result.Success)
            {
                // Waiting for the whole device to go idle before throwing means the submitted
                // one-shot work is no longer running. If that also fails, the message carries both
                // results.
                var idleResult = WaitDeviceIdleSynchronized();
                if (idleResult != Result.Success)
                {
                    throw new Exception(
                        $"Failed waiting for one-shot fence ({result}) and device idle ({idleResult}).");
                }

                throw new Exception(
                    $"Failed waiting for one-shot fence: {result}");
            }
        }

        /// <summary>
        /// Waits in 250 ms slices (250,000,000 ns) and returns the first result that is not
        /// Timeout. It never returns Timeout, so it keeps waiting while the fence stays unsignaled.
        /// </summary>
        private Result WaitForOneShotFence(
            CommandBuffer commandBuffer,
            string operation)
        {
            var startedAt = Stopwatch.GetTimestamp();
            // Captured once, so each warning shows whether other graphics submissions happened
            // after this wait began.
            long submission = Volatile.Read(ref _graphicsSubmissionSerial);
            // The first warning fires at the first timeout at or after 0.25 s, for example at 0.25
            // s. Each later one fires 2 s after the previous warning, near 2.25 s, then 4.25 s.
            double nextObservation = .25;
            bool observedSlowCompletion = false;

            while (true)
            {
                // Do not allow an indefinite block: diagnostics still fire when
                // a driver/device never signals the fence.
                var result = _vk.WaitForFences(
                    _device,
                    1,
                    in _oneShotFence,
                    true,
                    250_000_000);
                var elapsedSeconds =
                    Stopwatch.GetElapsedTime(startedAt).TotalSeconds;

                if (result == Result.Timeout && elapsedSeconds >= nextObservation)
                {
                    var activeWork = Volatile.Read(in _activeGpuWork);
                    Trace.TraceWarning(
                        $"[VulkanFence] Still waiting: operation={operation}; " +
                        $"elapsedSeconds={elapsedSeconds.ToString("F3", CultureInfo.InvariantCulture)}; " +
                        $"fence=0x{_oneShotFence.Handle.ToString("X", CultureInfo.InvariantCulture)}; " +
                        $"command=0x{commandBuffer.Handle.ToString("X", CultureInfo.InvariantCulture)}; " +
                        $"submit={submission}; latestSubmit={Volatile.Read(in _graphicsSubmissionSerial)}; " +
                        $"latestFence=0x{Volatile.Read(in _lastSubmittedFence).ToString("X", CultureInfo.InvariantCulture)}; " +
                        $"frame={_frameSerial}; owner={activeWork?.Kind.ToString() ?? "none"}; " +
                        $"thread={Environment.CurrentManagedThreadId}; recording={_inRenderLoop}");
                    observedSlowCompletion = true;
                    // The next report is scheduled 2 s after this one, measured from the elapsed
                    // time just read.
                    nextObservation = elapsedSeconds + 2;
                    continue;
                }

                if (result != Result.Timeout)
                {
                    // An information line closes the episode only when at least one warning was
                    // written, so fast waits log nothing.
                    if (observedSlowCompletion)
                    {
                        Trace.TraceInformation(
                            $"[VulkanFence] Wait ended: operation={operation}; result={result}; " +
                            $"elapsedSeconds={Stopwatch.GetElapsedTime(startedAt).TotalSeconds.ToString("F3", CultureInfo.InvariantCulture)}; " +
                            $"submit={submission}");
                    }
                    return result;
                }
            }
        }
    }
}
