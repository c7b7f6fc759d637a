/*
 * Brings up the Vulkan backend one stage after another and tears down the swapchain-sized parts
 * again. Initialize is the single entry point: it loads the API, creates the instance and surface,
 * picks a physical device and its queue families, and creates the logical device with optional
 * bindless and ray-tracing features. It then builds the swapchain and its dependent images,
 * passes, framebuffers, pools, pipelines and sync objects. Each step reads fields the earlier
 * steps set, such as _physicalDevice, the family indices, _device and _swapchainImages, so the
 * call order matters. CleanupSwapchainResources undoes only the swapchain-dependent stage and
 * zeroes each handle so that stage can be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace Teltazo.OpenGL
{
    public partial class VulkanBackend
    {
        #region Cleanup

        /// <summary>
        /// Destroys only swapchain-dependent resources (swapchain + image views +
        /// render pass + depth buffer + framebuffers + command buffers).
        /// The device, instance, and command pool are left intact.
        /// </summary>
        private unsafe void CleanupSwapchainResources()
        {
            // Picking resources go first, before the command buffers and the shared render targets
            // they may reference are released.
            CleanupPickingResources();

            // Command buffers go back to _commandPool, which stays alive. Replacing the array with
            // an empty one makes a second call skip this block.
            if (_commandBuffers != null && _commandBuffers.Length > 0)
            {
                fixed (CommandBuffer* cbPtr = _commandBuffers)
                {
                    _vk.FreeCommandBuffers(_device, _commandPool, (uint)_commandBuffers.Length, cbPtr);
                }
                _commandBuffers = Array.Empty<CommandBuffer>();
            }

            // Each live text image owns a view, an image, an image allocation, a vertex buffer and
            // a vertex allocation. A zero handle or an invalid allocation means that part was
            // never created, so it is skipped. The list is cleared afterwards so the objects are
            // not destroyed twice.
            if (_liveTextImages.Count > 0)
            {
                foreach (var textImg in _liveTextImages)
                {
                    if (textImg.View.Handle != 0)
                        _vk.DestroyImageView(_device, textImg.View, null);
                    if (textImg.Image.Handle != 0)
                        _vk.DestroyImage(_device, textImg.Image, null);
                    if (textImg.Allocation.IsValid)
                    {
                        Graphics.Vulkan.FreeImageAllocation(textImg.Allocation);
                        textImg.Allocation = default;
                    }
                    if (textImg.VertexBuffer.Handle != 0)
                    {
                        // The destroy is counted before the buffer is destroyed, so the per-frame
                        // counters include teardown work.
                        VulkanFrameCallCounters.NoteDestroyBuffer();
                        _vk.DestroyBuffer(_device, textImg.VertexBuffer, null);
                    }
                    if (textImg.VertexAllocation.IsValid)
                    {
                        Graphics.Vulkan.FreeBufferAllocation(textImg.VertexAllocation);
                        textImg.VertexAllocation = default;
                    }
                }
                _liveTextImages.Clear();
            }

            // Framebuffers reference the swapchain image views, the depth and color views and the
            // render pass. They are destroyed before any of those objects.
            if (_framebuffers != null)
            {
                foreach (var fb in _framebuffers)
                {
                    if (fb.Handle != 0)
                        _vk.DestroyFramebuffer(_device, fb, null);
                }
                _framebuffers = Array.Empty<Framebuffer>();
            }

            // Views that failed partway through CreateImageViews stay at handle zero and are
            // skipped here.
            if (_swapchainImageViews != null)
            {
                foreach (var view in _swapchainImageViews)
                {
                    if (view.Handle != 0)
                        _vk.DestroyImageView(_device, view, null);
                }
                _swapchainImageViews = Array.Empty<ImageView>();
            }

            // Each depth and color target is torn down view first, then the image, then its memory
            // allocation. Each field is reset to default so a repeated cleanup does nothing.
            if (_depthImageView.Handle != 0)
            {
                _vk.DestroyImageView(_device, _depthImageView, null);
                _depthImageView = default;
            }
            if (_depthImage.Handle != 0)
            {
                _vk.DestroyImage(_device, _depthImage, null);
                _depthImage = default;
            }
            if (_depthImageAllocation.IsValid)
            {
                FreeImageAllocation(_depthImageAllocation);
                _depthImageAllocation = default;
            }

            if (_colorImageView.Handle != 0)
            {
                _vk.DestroyImageView(_device, _colorImageView, null);
                _colorImageView = default;
            }
            if (_colorImage.Handle != 0)
            {
                _vk.DestroyImage(_device, _colorImage, null);
                _colorImage = default;
            }
            if (_colorImageAllocation.IsValid)
            {
                FreeImageAllocation(_colorImageAllocation);
                _colorImageAllocation = default;
            }

            // The render pass goes only after every framebuffer built on it has been destroyed.
            if (_renderPass.Handle != 0)
            {
                _vk.DestroyRenderPass(_device, _renderPass, null);
                _renderPass = default;
            }

            // The render-finished semaphores are created one per swapchain image, so they are
            // destroyed with the swapchain. CreateRenderFinishedSemaphores throws if old ones are
            // still present, so this must run before the swapchain is recreated.
            if (_swapchain.Handle != 0)
            {
                DestroyRenderFinishedSemaphores();
                _khrSwapchain?.DestroySwapchain(_device, _swapchain, null);
                _swapchain = default;
            }

            // The image handles belong to the swapchain and are not destroyed one by one; only the
            // cached array is dropped.
            _swapchainImages = Array.Empty<Image>();
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Validation is on only when the runtime requires it. The internal overload lets callers
        /// force validation or GPU-assisted validation on top of that.
        /// </summary>
        public void Initialize(IVulkanSurfaceProvider surfaceProvider)
        {
            Initialize(surfaceProvider, enableValidation: VulkanRuntime.RequiresValidation);
        }

        /// <summary>
        /// Must be called once on a live, non-disposed backend with a surface of at least 1x1
        /// pixels; otherwise it throws before touching Vulkan. A non-null _vk marks the backend as
        /// initialized, so a second call throws instead of leaking a second instance.
        /// </summary>
        internal void Initialize(
            IVulkanSurfaceProvider surfaceProvider,
            bool enableValidation,
            bool enableGpuAssisted = false)
        {
            ArgumentNullException.ThrowIfNull(surfaceProvider);
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_vk is not null)
                throw new InvalidOperationException("This Vulkan backend has already been initialized.");
            if (!surfaceProvider.IsAlive)
                throw new ObjectDisposedException(nameof(surfaceProvider));

            // The provider's size is read once. It seeds both the UI viewport and the swapchain
            // extent request, for example 1280x720 for both.
            var (width, height) = surfaceProvider.PixelSize;
            if (width < 1 || height < 1)
                throw new ArgumentException("The surface must have a positive pixel size.", nameof(surfaceProvider));

            RememberUiViewportSize(width, height);
            _vk = VulkanRuntime.CreateApi()
                ?? throw new InvalidOperationException("Failed to load the Vulkan library.");
            // The runtime's own requirement is OR-ed in, so passing false never turns validation
            // off when the runtime demands it.
            CreateInstance(surfaceProvider, enableValidation || VulkanRuntime.RequiresValidation, enableGpuAssisted);
            _surface = surfaceProvider.CreateSurface(_vk, _instance);
            if (_surface.Handle == 0)
                throw new InvalidOperationException("The surface provider returned a null Vulkan surface.");
            // Device selection needs _surface, because queue families are judged by whether they
            // can present to it.
            PickPhysicalDevice();

            // The logical device loads _khrSwapchain and the allocators, which the swapchain and
            // every later resource depend on.
            CreateLogicalDevice();
            CreateSwapchain(width, height);
            // The viewport is synced after the swapchain exists, since the surface may have
            // dictated an extent that differs from the requested size.
            SyncViewportToSwapchain();

            // The heap tracker is built from the chosen device's memory heaps, right after the
            // swapchain is created.
            _vk.GetPhysicalDeviceMemoryProperties(_physicalDevice, out var memoryProperties);
            heapTracker = new VulkanHeapTracker(memoryProperties);

            // Image views need _swapchainImages, and the depth format is chosen before the render
            // passes and depth resources are created. Framebuffers come last because they bind the
            // views, the depth target and the render pass together.
            CreateImageViews();
            ChooseDepthStencilFormat();
            CreateRenderPass();
            CreatePickingRenderPass();
            CreateDepthResources();
            CreateFramebuffers();

            // Separate pools are used for graphics work and for transfers; both exist before any
            // pipeline or command buffer is created.
            CreateCommandPool();
            CreateTransferCommandPool();

            // Pipelines are created only after the render passes exist.
            VulkanPipelineMaster.CreateAllPipelines();

            // Command buffers are allocated from the pool created above, and sync objects come
            // last.
            CreateCommandBuffers();
            CreateSyncObjects();

            // SSAO setup is attempted last, once every core resource exists.
            TryInitializeSsao();
        }

        /// <summary>
        /// Creates the instance with the surface provider's extensions plus whatever
        /// VulkanInstanceRequirements adds, and the debug messenger when validation is on.
        /// </summary>
        private unsafe void CreateInstance(IVulkanSurfaceProvider surfaceProvider, bool enableValidation, bool enableGpuAssisted)
        {
            // Starts at 1.0 so the variable holds a usable version if the query does not overwrite
            // it.
            uint loaderVersion = Vk.Version10;
            _vk.EnumerateInstanceVersion(&loaderVersion);

            // Uses the usual two-call pattern, first the count with a null array and then the
            // filled array. Names are copied into an ordinal set so the selection step can test
            // membership.
            uint count = 0;
            _vk.EnumerateInstanceExtensionProperties((byte*)null, &count, null);
            var extensionProperties = new ExtensionProperties[count];
            fixed (ExtensionProperties* p = extensionProperties)
                _vk.EnumerateInstanceExtensionProperties((byte*)null, &count, p);
            var availableExtensions = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in extensionProperties)
                availableExtensions.Add(SilkMarshal.PtrToString((nint)property.ExtensionName));

            count = 0;
            _vk.EnumerateInstanceLayerProperties(&count, null);
            var layerProperties = new LayerProperties[count];
            fixed (LayerProperties* p = layerProperties)
                _vk.EnumerateInstanceLayerProperties(&count, p);
            var availableLayers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in layerProperties)
                availableLayers.Add(SilkMarshal.PtrToString((nint)property.LayerName));

            // Select decides the final extension list, whether the validation layer is used, the
            // API version and the instance flags from what is actually available. Validation is
            // therefore only a request and can come back off.
            var requirements = VulkanInstanceRequirements.Select(
                surfaceProvider.RequiredInstanceExtensions,
                availableExtensions,
                availableLayers,
                enableValidation,
                loaderVersion,
                VulkanRuntime.RequiresValidation);

            // The same unmanaged string serves as both application and engine name. All three
            // buffers are freed in the finally block, after CreateInstance has consumed them.
            var applicationName = SilkMarshal.StringToPtr("Teltazo");
            var extensionNames = SilkMarshal.StringArrayToPtr(requirements.Extensions);
            var layerNames = SilkMarshal.StringArrayToPtr(
                requirements.Validation ? new[] { VulkanInstanceRequirements.ValidationLayer } : Array.Empty<string>());
            try
            {
                var applicationInfo = new ApplicationInfo
                {
                    SType = StructureType.ApplicationInfo,
                    PApplicationName = (byte*)applicationName,
                    ApplicationVersion = new Silk.NET.Core.Version32(1, 0, 0),
                    PEngineName = (byte*)applicationName,
                    EngineVersion = new Silk.NET.Core.Version32(1, 0, 0),
                    ApiVersion = requirements.ApiVersion
                };
                var createInfo = new InstanceCreateInfo
                {
                    SType = StructureType.InstanceCreateInfo,
                    Flags = requirements.Flags,
                    PApplicationInfo = &applicationInfo,
                    EnabledExtensionCount = (uint)requirements.Extensions.Length,
                    PpEnabledExtensionNames = (byte**)extensionNames,
                    EnabledLayerCount = requirements.Validation ? 1u : 0u,
                    PpEnabledLayerNames = (byte**)layerNames
                };
                // GPU-assisted validation is chained in only when the validation-features
                // extension is present.
                var gpuAssisted = ValidationFeatureEnableEXT.GpuAssistedExt;
                // validationFeatures sits on the stack for the rest of the try block, so the
                // pointer stored in PNext stays valid through CreateInstance.
                var validationFeatures = new ValidationFeaturesEXT
                {
                    SType = StructureType.ValidationFeaturesExt,
                    EnabledValidationFeatureCount = 1,
                    PEnabledValidationFeatures = &gpuAssisted
                };
                // Both conditions must hold: the caller asked for GPU-assisted validation, and
                // Select reported the validation-features support.
                if (enableGpuAssisted && requirements.ValidationFeatures)
                    createInfo.PNext = &validationFeatures;

                Result result = _vk.CreateInstance(in createInfo, null, out _instance);
                if (result != Result.Success)
                    throw new InvalidOperationException($"Creating the Vulkan instance failed: {result}");
            }
            finally
            {
                SilkMarshal.Free(applicationName);
                SilkMarshal.Free(extensionNames);
                SilkMarshal.Free(layerNames);
            }

            // The surface functions are mandatory; later queue and swapchain queries go through
            // _khrSurface.
            if (!_vk.TryGetInstanceExtension(_instance, out _khrSurface))
                throw new NotSupportedException("VK_KHR_surface is unavailable.");

            // A messenger is attempted only when validation was actually granted and the
            // debug-utils functions load. Warnings and errors of the general, validation and
            // performance types are forwarded to DebugCallback.
            if (requirements.Validation && _vk.TryGetInstanceExtension(_instance, out ExtDebugUtils debugUtils))
            {
                var messengerInfo = new DebugUtilsMessengerCreateInfoEXT
                {
                    SType = StructureType.DebugUtilsMessengerCreateInfoExt,
                    MessageSeverity = DebugUtilsMessageSeverityFlagsEXT.WarningBitExt |
                                      DebugUtilsMessageSeverityFlagsEXT.ErrorBitExt,
                    MessageType = DebugUtilsMessageTypeFlagsEXT.GeneralBitExt |
                                  DebugUtilsMessageTypeFlagsEXT.ValidationBitExt |
                                  DebugUtilsMessageTypeFlagsEXT.PerformanceBitExt,
                    PfnUserCallback = (DebugUtilsMessengerCallbackFunctionEXT)DebugCallback
                };
                // If messenger creation fails, initialization continues silently. _debugUtils
                // stays null, so DestroyDebug does nothing.
                if (debugUtils.CreateDebugUtilsMessenger(_instance, in messengerInfo, null, out _debugMessenger) == Result.Success)
                    _debugUtils = debugUtils;
            }
        }

        #endregion

        #region Debug

        /// <summary>
        /// Does nothing unless a messenger was created. Clearing both fields afterwards makes
        /// repeated calls harmless. The device parameter is not used.
        /// </summary>
        public static unsafe void DestroyDebug(Instance instance, Device device)
        {
            if (_debugMessenger.Handle != 0 && _debugUtils is not null)
            {
                _debugUtils.DestroyDebugUtilsMessenger(
                    instance,
                    _debugMessenger,
                    null);

                _debugMessenger = default;
                _debugUtils = null;
            }
        }

        /// <summary>
        /// Vulkan debug callback used when validation layers are enabled.
        /// Logs validation messages and returns VK_FALSE to allow normal execution.
        /// </summary>
        private static unsafe uint DebugCallback(
            DebugUtilsMessageSeverityFlagsEXT severity,
            DebugUtilsMessageTypeFlagsEXT types,
            DebugUtilsMessengerCallbackDataEXT* data,
            void* userData)
        {
            // PMessage is read as a null-terminated narrow string and prefixed with the severity
            // and type flags.
            string message = SilkMarshal.PtrToString(
                (nint)data->PMessage,
                NativeStringEncoding.LPStr);

            string line = $"[VULKAN][{severity}][{types}] {message}";

            // Any failure while writing the log is swallowed, so no exception escapes back into
            // the Vulkan runtime that invoked the callback.
            try
            {
                Console.Error.WriteLine(line);
                System.Diagnostics.Trace.WriteLine(line);
            }
            catch
            {
            }

            // Zero is VK_FALSE, which tells the runtime not to abort the call that triggered the
            // message.
            return 0;
        }

        #endregion

        #region Physical Device Selection

        /// <summary>
        /// Fills graphics and present with queue family indices and returns whether both were
        /// found. uint.MaxValue means "not found yet" while scanning.
        /// </summary>
        private unsafe bool TryFindPresentationQueues(PhysicalDevice device, out uint graphics, out uint present)
        {
            uint count = 0;
            _vk.GetPhysicalDeviceQueueFamilyProperties(device, &count, null);

            var props = new QueueFamilyProperties[count];
            fixed (QueueFamilyProperties* pProps = props)
            {
                _vk.GetPhysicalDeviceQueueFamilyProperties(device, &count, pProps);
            }

            graphics = present = uint.MaxValue;

            for (uint i = 0; i < count; i++)
            {
                // Families that expose no queues cannot be used for either role.
                if (props[i].QueueCount == 0)
                    continue;

                bool supportsGraphics =
                    (props[i].QueueFlags & QueueFlags.GraphicsBit) != 0;

                // Presentation support is checked for every family, including ones without
                // graphics. A failed query aborts initialization instead of treating the family as
                // unsupported.
                Result surfaceSupportResult =
                    _khrSurface.GetPhysicalDeviceSurfaceSupport(
                        device,
                        i,
                        _surface,
                        out var surfaceSupport);

                if (surfaceSupportResult != Result.Success)
                {
                    throw new InvalidOperationException(
                        $"Querying surface presentation support failed: {surfaceSupportResult}");
                }

                // The first family that can do both wins immediately, so one queue serves graphics
                // and present and the swapchain can use exclusive sharing.
                if (supportsGraphics && surfaceSupport)
                {
                    graphics = present = i;
                    return true;
                }

                // Otherwise the earliest graphics family and the earliest presenting family are
                // remembered separately. Example: family 0 is graphics-only and family 1 is
                // present-only, so the result is graphics 0, present 1, true.
                if (supportsGraphics && graphics == uint.MaxValue)
                    graphics = i;

                if (surfaceSupport && present == uint.MaxValue)
                    present = i;
            }

            return graphics != uint.MaxValue &&
                   present != uint.MaxValue;
        }

        /// <summary>
        /// Chooses a device that can draw to and present on the surface and has the swapchain
        /// extension, preferring a discrete GPU, then an integrated one, then any other (for
        /// example a CPU implementation).
        /// </summary>
        private unsafe void PickPhysicalDevice()
        {
            // Zero devices fails early. Otherwise the handles are fetched with the second call.
            uint count = 0;
            _vk.EnumeratePhysicalDevices(_instance, &count, null);
            if (count == 0)
                throw new NotSupportedException("No Vulkan device was found.");
            var devices = new PhysicalDevice[count];
            fixed (PhysicalDevice* p = devices)
                _vk.EnumeratePhysicalDevices(_instance, &count, p);

            // -1 is below every rank, so even a rank-0 device is accepted when it qualifies.
            int bestRank = -1;
            foreach (var device in devices)
            {
                // A device must expose the swapchain extension and have usable graphics and
                // present families, or it is not ranked at all.
                if (!GetDeviceExtensions(device).Contains(KhrSwapchain.ExtensionName) ||
                    !TryFindPresentationQueues(device, out uint graphics, out uint present))
                    continue;

                _vk.GetPhysicalDeviceProperties(device, out var properties);
                // Virtual GPUs rank 1, between integrated GPUs and every other type.
                int rank = properties.DeviceType switch
                {
                    PhysicalDeviceType.DiscreteGpu => 3,
                    PhysicalDeviceType.IntegratedGpu => 2,
                    PhysicalDeviceType.VirtualGpu => 1,
                    _ => 0
                };
                // Ties keep the earlier device, because only a strictly higher rank replaces the
                // choice. The device and its family indices are stored together, so they always
                // belong to the same device.
                if (rank <= bestRank)
                    continue;
                bestRank = rank;
                _physicalDevice = device;
                _graphicsFamily = graphics;
                _presentFamily = present;
            }

            if (bestRank < 0)
                throw new NotSupportedException("No Vulkan device can draw to and present on this surface.");
        }

        /// <summary>
        /// Returns the device's extension names as an ordinal set, read with the two-call
        /// enumeration pattern. Called both for device selection and when enabling extensions.
        /// </summary>
        private unsafe HashSet<string> GetDeviceExtensions(PhysicalDevice device)
        {
            uint count = 0;
            _vk.EnumerateDeviceExtensionProperties(device, (byte*)null, &count, null);
            var properties = new ExtensionProperties[count];
            fixed (ExtensionProperties* p = properties)
                _vk.EnumerateDeviceExtensionProperties(device, (byte*)null, &count, p);
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in properties)
                names.Add(SilkMarshal.PtrToString((nint)property.ExtensionName));
            return names;
        }

        #endregion

        #region Logical Device Creation

        /// <summary>
        /// Requires CreateInstance and PickPhysicalDevice to have run. It creates _device and its
        /// queues, detects and enables optional capabilities, and records them in fields that later
        /// stages read: mirror-clamp sampling, bindless material textures, memory budget and ray
        /// tracing.
        /// </summary>
        private unsafe void CreateLogicalDevice()
        {
            if (_khrSurface is null)
            {
                throw new InvalidOperationException("Vulkan not initialized");
            }

            uint graphics = _graphicsFamily;
            uint present = _presentFamily;

            // The queue infos point at this local, which stays in scope until CreateDevice
            // returns.
            float priority = 1.0f;

            // Both array slots are always filled, but the count limits Vulkan to the first when
            // graphics and present share a family, so the same family is not requested twice.
            uint queueCreateInfoCount = graphics == present ? 1u : 2u;

            DeviceQueueCreateInfo* queueInfos = stackalloc DeviceQueueCreateInfo[2];

            queueInfos[0] = new DeviceQueueCreateInfo
            {
                SType = StructureType.DeviceQueueCreateInfo,
                QueueFamilyIndex = graphics,
                QueueCount = 1,
                PQueuePriorities = &priority
            };

            queueInfos[1] = new DeviceQueueCreateInfo
            {
                SType = StructureType.DeviceQueueCreateInfo,
                QueueFamilyIndex = present,
                QueueCount = 1,
                PQueuePriorities = &priority
            };

            // Only the core features read here are requested: non-solid fill, large points,
            // sample-rate shading and geometry shaders. Each is enabled only if the device
            // supports it, so CreateDevice never sees an unsupported core feature.
            PhysicalDeviceFeatures supported = new();
            _vk.GetPhysicalDeviceFeatures(_physicalDevice, out supported);

            System.Console.WriteLine(
                $"[VulkanFeatures] GeometryShader={(bool)supported.GeometryShader} " +
                $"TessellationShader={(bool)supported.TessellationShader}");

            PhysicalDeviceFeatures features = new()
            {
                FillModeNonSolid = supported.FillModeNonSolid ? true : false,
                LargePoints = supported.LargePoints ? true : false,
                SampleRateShading = supported.SampleRateShading ? true : false,
                GeometryShader = supported.GeometryShader ? true : false,
            };

            // The Vulkan 1.2 feature struct is chained behind a Features2 query so the single call
            // fills it with the device's support flags.
            PhysicalDeviceVulkan12Features deviceVulkan12Features = new()
            {
                SType = StructureType.PhysicalDeviceVulkan12Features,
            };

            PhysicalDeviceFeatures2 supportedFeatures = new()
            {
                SType = StructureType.PhysicalDeviceFeatures2,
                PNext = &deviceVulkan12Features,
            };
            _vk.GetPhysicalDeviceFeatures2(_physicalDevice, &supportedFeatures);
            _samplerMirrorClampToEdgeSupported =
                deviceVulkan12Features.SamplerMirrorClampToEdge;

            // The descriptor-indexing limits for update-after-bind descriptors are read the same
            // way, through a Properties2 chain.
            PhysicalDeviceDescriptorIndexingProperties descriptorIndexingProperties = new()
            {
                SType = StructureType.PhysicalDeviceDescriptorIndexingProperties
            };
            PhysicalDeviceProperties2 propertiesVulkan11 = new()
            {
                SType = StructureType.PhysicalDeviceProperties2,
                PNext = &descriptorIndexingProperties
            };
            _vk.GetPhysicalDeviceProperties2(_physicalDevice, &propertiesVulkan11);

            // Subtracts a reserve from a limit and floors at zero instead of wrapping. Example:
            // limit 500000 minus 16 gives 499984; limit 10 minus 16 gives 0.
            static uint RemainingCapacity(uint limit, uint reserved)
                => limit > reserved ? limit - reserved : 0;

            // Each per-stage and per-set sampler and sampled-image limit keeps back 16. The
            // per-stage resource total keeps back 21, and the all-pools total keeps back 2.
            uint filteredSamplerLimit = RemainingCapacity(
                descriptorIndexingProperties.MaxPerStageDescriptorUpdateAfterBindSamplers,
                16);
            uint filteredImageLimit = RemainingCapacity(
                descriptorIndexingProperties.MaxPerStageDescriptorUpdateAfterBindSampledImages,
                16);
            uint descriptorSamplerLimit = RemainingCapacity(
                descriptorIndexingProperties.MaxDescriptorSetUpdateAfterBindSamplers,
                16);
            uint descriptorImageLimit = RemainingCapacity(
                descriptorIndexingProperties.MaxDescriptorSetUpdateAfterBindSampledImages,
                16);
            uint aggregateResourceLimit = RemainingCapacity(
                descriptorIndexingProperties.MaxPerStageUpdateAfterBindResources,
                21);
            uint totalDescriptorLimit = descriptorIndexingProperties.MaxUpdateAfterBindDescriptorsInAllPools > 2
                ? descriptorIndexingProperties.MaxUpdateAfterBindDescriptorsInAllPools - 2
                : 0;

            // The usable bindless texture count is the requested count capped by the smallest of
            // the six reduced limits. Example: requested 4096 with a per-stage sampled-image limit
            // of 1000 gives 984.
            uint maximumMaterialTextures = Math.Min(
                        RequestedBindlessMaterialTextureCount,
                        Math.Min(
                            descriptorSamplerLimit,
                            Math.Min(
                                descriptorImageLimit,
                                Math.Min(
                                    filteredSamplerLimit,
                                    Math.Min(
                                        filteredImageLimit,
                                        Math.Min(
                                            aggregateResourceLimit,
                                            totalDescriptorLimit))))));
            // Bindless textures need all six descriptor-indexing features and room for more than
            // one texture. Otherwise the maximum falls back to 1.
            _bindlessMaterialTexturesSupported =
                deviceVulkan12Features.DescriptorIndexing &&
                deviceVulkan12Features.RuntimeDescriptorArray &&
                deviceVulkan12Features.ShaderSampledImageArrayNonUniformIndexing &&
                deviceVulkan12Features.DescriptorBindingSampledImageUpdateAfterBind &&
                deviceVulkan12Features.DescriptorBindingUpdateUnusedWhilePending &&
                deviceVulkan12Features.DescriptorBindingPartiallyBound &&
                maximumMaterialTextures > 1;
            _maxBindlessMaterialTextures = _bindlessMaterialTexturesSupported ? maximumMaterialTextures : 1;

            // Only features found supported above are requested. The descriptor-indexing group is
            // turned on or off as a whole.
            PhysicalDeviceVulkan12Features enabledVulkan12Features = new()
            {
                SType = StructureType.PhysicalDeviceVulkan12Features,
                SamplerMirrorClampToEdge = _samplerMirrorClampToEdgeSupported,
                DescriptorIndexing = _bindlessMaterialTexturesSupported,
                RuntimeDescriptorArray = _bindlessMaterialTexturesSupported,
                ShaderSampledImageArrayNonUniformIndexing =
                    _bindlessMaterialTexturesSupported,
                DescriptorBindingSampledImageUpdateAfterBind =
                    _bindlessMaterialTexturesSupported,
                DescriptorBindingUpdateUnusedWhilePending =
                    _bindlessMaterialTexturesSupported,
                DescriptorBindingPartiallyBound =
                    _bindlessMaterialTexturesSupported,
            };

            var deviceExtensions = GetDeviceExtensions(_physicalDevice);

            // Ray tracing is considered only when all six extensions it depends on are present.
            bool canUseRayTracing =
                deviceExtensions.Contains("VK_KHR_acceleration_structure") &&
                deviceExtensions.Contains("VK_KHR_ray_tracing_pipeline") &&
                deviceExtensions.Contains("VK_KHR_deferred_host_operations") &&
                deviceExtensions.Contains("VK_KHR_spirv_1_4") &&
                deviceExtensions.Contains("VK_KHR_shader_float_controls") &&
                deviceExtensions.Contains("VK_KHR_buffer_device_address");

            // The swapchain extension is always enabled. The portability subset is added whenever
            // the device advertises it, and the memory-budget extension is enabled and recorded in
            // MemoryBudgetSupported when present.
            var enabledDeviceExtensions = new List<string>
            {
                KhrSwapchain.ExtensionName
            };

            if (deviceExtensions.Contains("VK_KHR_portability_subset"))
                enabledDeviceExtensions.Add("VK_KHR_portability_subset");

            MemoryBudgetSupported =
                deviceExtensions.Contains("VK_EXT_memory_budget");

            if (MemoryBudgetSupported)
                enabledDeviceExtensions.Add("VK_EXT_memory_budget");

            // Both structs start zeroed. Only when ray tracing is possible are they given their
            // types and linked, ray-tracing pipeline first, then acceleration structure.
            PhysicalDeviceRayTracingPipelineFeaturesKHR rtFeatures = new();
            PhysicalDeviceAccelerationStructureFeaturesKHR asFeatures = new();
            _rayTracingSupported = false;

            if (canUseRayTracing)
            {
                asFeatures = new PhysicalDeviceAccelerationStructureFeaturesKHR
                {
                    SType = StructureType.PhysicalDeviceAccelerationStructureFeaturesKhr
                };

                rtFeatures = new PhysicalDeviceRayTracingPipelineFeaturesKHR
                {
                    SType = StructureType.PhysicalDeviceRayTracingPipelineFeaturesKhr,
                    PNext = &asFeatures
                };

                PhysicalDeviceFeatures2 rtSupportedFeatures = new()
                {
                    SType = StructureType.PhysicalDeviceFeatures2,
                    PNext = &rtFeatures
                };

                // This query fills both chained structs with the device's support flags. They are
                // reused unchanged as the enable chain below, so every supported feature in them
                // is turned on.
                _vk.GetPhysicalDeviceFeatures2(_physicalDevice, &rtSupportedFeatures);

                // Buffer device address comes from the earlier 1.2 query. All three must hold
                // before the six extensions are added and ray tracing is marked supported.
                if (asFeatures.AccelerationStructure &&
                    rtFeatures.RayTracingPipeline &&
                    deviceVulkan12Features.BufferDeviceAddress)
                {
                    _rayTracingSupported = true;

                    enabledDeviceExtensions.Add("VK_KHR_acceleration_structure");
                    enabledDeviceExtensions.Add("VK_KHR_ray_tracing_pipeline");
                    enabledDeviceExtensions.Add("VK_KHR_deferred_host_operations");
                    enabledDeviceExtensions.Add("VK_KHR_spirv_1_4");
                    enabledDeviceExtensions.Add("VK_KHR_shader_float_controls");
                    enabledDeviceExtensions.Add("VK_KHR_buffer_device_address");
                }
            }

            var deviceExtensionsArray = enabledDeviceExtensions.ToArray();
            var ppEnabledExtensionNames = SilkMarshal.StringArrayToPtr(
                deviceExtensionsArray,
                NativeStringEncoding.LPStr);

            // Buffer device address is enabled exactly when ray tracing is, and the ray-tracing
            // chain (pipeline, then acceleration structure) is hung behind the 1.2 features only
            // in that case.
            enabledVulkan12Features.BufferDeviceAddress = _rayTracingSupported;

            if (_rayTracingSupported)
                enabledVulkan12Features.PNext = &rtFeatures;

            void* pNextVoid = &enabledVulkan12Features;

            // The final pNext chain starts at the 1.2 feature struct. Core features go through
            // PEnabledFeatures, not through a Features2 struct in the chain.
            DeviceCreateInfo createInfo = new()
            {
                SType = StructureType.DeviceCreateInfo,
                QueueCreateInfoCount = queueCreateInfoCount,
                PQueueCreateInfos = queueInfos,
                PEnabledFeatures = &features,
                EnabledExtensionCount = (uint)deviceExtensionsArray.Length,
                PpEnabledExtensionNames = (byte**)ppEnabledExtensionNames,
                PNext = pNextVoid
            };

            var deviceResult = _vk.CreateDevice(_physicalDevice, ref createInfo, null, out _device);
            if (deviceResult != Result.Success)
                throw new Exception($"Failed to create logical device: {deviceResult}");

            // Registering the device on the API object lets Silk.NET load device-level functions
            // for it.
            _vk.CurrentDevice = _device;

            // Queue index 0 of each family is used, matching the single queue requested per
            // family. When the families match, both fields hold the same queue.
            _vk.GetDeviceQueue(_device, graphics, 0, out _graphicsQueue);
            _rtGraphicsQueueFamilyIndex = graphics;
            _vk.GetDeviceQueue(_device, present, 0, out _presentQueue);

            // Buffers and images get separate allocator instances created with the same two size
            // arguments, 256 MiB and 64 MiB.
            BufferAllocator = new VulkanMemoryAllocator(
                _vk, _physicalDevice, _device, 256L * 1024 * 1024, 64L * 1024 * 1024);
            ImageAllocator = new VulkanMemoryAllocator(
                _vk, _physicalDevice, _device, 256L * 1024 * 1024, 64L * 1024 * 1024);

            // The swapchain functions are required; every swapchain call goes through
            // _khrSwapchain.
            if (!_vk.TryGetDeviceExtension(
                    _instance,
                    _device,
                    out _khrSwapchain))
            {
                throw new Exception(
                    "Failed to load KHR_swapchain extension");
            }

            if (_rayTracingSupported)
            {
                // If either ray-tracing function table fails to load, ray tracing is marked
                // unsupported and the method returns early without reading the pipeline
                // properties.
                if (!_vk.TryGetDeviceExtension(_instance, _device, out _khrAccelerationStructure) ||
                    !_vk.TryGetDeviceExtension(_instance, _device, out _khrRayTracingPipeline))
                {
                    _rayTracingSupported = false;
                    return;
                }

                // The ray-tracing pipeline properties are read through a fresh Properties2 chain
                // and kept in _rtPipelineProps for later use.
                PhysicalDeviceRayTracingPipelinePropertiesKHR rtProps = new()
                {
                    SType = StructureType.PhysicalDeviceRayTracingPipelinePropertiesKhr
                };

                propertiesVulkan11 = new PhysicalDeviceProperties2
                {
                    SType = StructureType.PhysicalDeviceProperties2,
                    PNext = &rtProps
                };

                _vk.GetPhysicalDeviceProperties2(_physicalDevice, &propertiesVulkan11);

                _rtPipelineProps = rtProps;
            }
        }

        #endregion

        #region Swapchain Format

        /// <summary>
        /// Only optimal-tiling features are checked, and only for blending as a color attachment.
        /// </summary>
        private bool SupportsColorAttachmentBlend(Format format)
        {
            _vk.GetPhysicalDeviceFormatProperties(_physicalDevice, format, out var props);

            return (props.OptimalTilingFeatures & FormatFeatureFlags.ColorAttachmentBlendBit) != 0;
        }

        /// <summary>
        /// Searches the preferred formats in order, UNORM before sRGB and BGRA before RGBA, taking
        /// the first surface entry that also supports blending. If none match, any blendable
        /// surface format is accepted. An empty list, or one with no blendable entry, ends in the
        /// exception.
        /// </summary>
        private SurfaceFormatKHR ChooseSwapSurfaceFormat(SurfaceFormatKHR[] availableFormats)
        {
            Format[] preferredFormats =
            {
                Format.B8G8R8A8Unorm,
                Format.R8G8B8A8Unorm,
                Format.B8G8R8A8Srgb,
                Format.R8G8B8A8Srgb,
            };

            foreach (var preferred in preferredFormats)
            {
                foreach (var candidate in availableFormats)
                {
                    if (candidate.Format == preferred && SupportsColorAttachmentBlend(candidate.Format))
                        return candidate;
                }
            }

            foreach (var candidate in availableFormats)
            {
                if (SupportsColorAttachmentBlend(candidate.Format))
                    return candidate;
            }

            throw new NotSupportedException(
                "No presentable Vulkan surface format supports color-attachment blending. Available formats: " +
                string.Join(", ", availableFormats.Select(f => f.Format)) + ".");
        }

        /// <summary>
        /// Creates the swapchain for a surface of the given pixel size (the surface's own extent
        /// wins when it reports one), fetches its images and their render-finished semaphores.
        /// The previous swapchain must already be destroyed.
        /// </summary>
        private unsafe void CreateSwapchain(int width, int height)
        {
            // A failed capability query is passed to CheckDeviceResult with a description of the
            // failed step.
            CheckDeviceResult(
                _khrSurface.GetPhysicalDeviceSurfaceCapabilities(_physicalDevice, _surface, out var capabilities),
                "query surface capabilities");

            // Surface formats are read with the two-call pattern and passed to the format chooser.
            uint count = 0;
            _khrSurface.GetPhysicalDeviceSurfaceFormats(_physicalDevice, _surface, &count, null);
            var formats = new SurfaceFormatKHR[count];
            fixed (SurfaceFormatKHR* p = formats)
                _khrSurface.GetPhysicalDeviceSurfaceFormats(_physicalDevice, _surface, &count, p);
            SurfaceFormatKHR surfaceFormat = ChooseSwapSurfaceFormat(formats);

            // A current width of uint.MaxValue means the surface lets the swapchain pick its size.
            // The requested size is then clamped to the allowed range. Example: a request of 5000
            // with a maximum of 4096 gives 4096.
            Extent2D extent = capabilities.CurrentExtent.Width != uint.MaxValue
                ? capabilities.CurrentExtent
                : new Extent2D(
                    Math.Clamp((uint)width, capabilities.MinImageExtent.Width, capabilities.MaxImageExtent.Width),
                    Math.Clamp((uint)height, capabilities.MinImageExtent.Height, capabilities.MaxImageExtent.Height));

            // One image beyond the minimum is requested. A MaxImageCount of zero means no upper
            // bound; otherwise the count is capped. Example: minimum 2 gives 3, but a maximum of 2
            // brings it back to 2.
            uint imageCount = capabilities.MinImageCount + 1;
            if (capabilities.MaxImageCount > 0 && imageCount > capabilities.MaxImageCount)
                imageCount = capabilities.MaxImageCount;

            // Frame capture copies out of the presented image, so it needs transfer-source use.
            _frameCaptureSupported = (capabilities.SupportedUsageFlags & ImageUsageFlags.TransferSrcBit) != 0;
            ImageUsageFlags usage = ImageUsageFlags.ColorAttachmentBit |
                (_frameCaptureSupported ? ImageUsageFlags.TransferSrcBit : 0);

            // Opaque is used when offered. Otherwise x & -x keeps only the lowest supported bit.
            // Example: supported mask 0b1010 gives 0b0010.
            CompositeAlphaFlagsKHR compositeAlpha =
                (capabilities.SupportedCompositeAlpha & CompositeAlphaFlagsKHR.OpaqueBitKhr) != 0
                    ? CompositeAlphaFlagsKHR.OpaqueBitKhr
                    : (CompositeAlphaFlagsKHR)((uint)capabilities.SupportedCompositeAlpha & (uint)-(int)capabilities.SupportedCompositeAlpha);

            // Different graphics and present families switch the images to concurrent sharing
            // across both, so no ownership transfer is needed between the queues. With one family,
            // exclusive sharing is used and no index list is passed.
            uint* families = stackalloc uint[] { _graphicsFamily, _presentFamily };
            bool shared = _graphicsFamily != _presentFamily;
            var createInfo = new SwapchainCreateInfoKHR
            {
                SType = StructureType.SwapchainCreateInfoKhr,
                Surface = _surface,
                MinImageCount = imageCount,
                ImageFormat = surfaceFormat.Format,
                ImageColorSpace = surfaceFormat.ColorSpace,
                ImageExtent = extent,
                ImageArrayLayers = 1,
                ImageUsage = usage,
                ImageSharingMode = shared ? SharingMode.Concurrent : SharingMode.Exclusive,
                QueueFamilyIndexCount = shared ? 2u : 0u,
                PQueueFamilyIndices = shared ? families : null,
                PreTransform = capabilities.CurrentTransform,
                CompositeAlpha = compositeAlpha,
                // FIFO is the one present mode every implementation supports.
                PresentMode = PresentModeKHR.FifoKhr,
                Clipped = true
            };
            CheckDeviceResult(_khrSwapchain.CreateSwapchain(_device, in createInfo, null, out _swapchain), "create swapchain");

            // The swapchain may create more images than requested, so the real count is read back
            // and stored with the chosen format and extent.
            count = 0;
            _khrSwapchain.GetSwapchainImages(_device, _swapchain, &count, null);
            var images = new Image[count];
            fixed (Image* p = images)
                _khrSwapchain.GetSwapchainImages(_device, _swapchain, &count, p);
            _swapchainImages = images;
            _swapchainImageFormat = surfaceFormat.Format;
            _swapchainExtent = extent;

            // One render-finished semaphore is created per swapchain image, so the image array
            // must be filled first.
            CreateRenderFinishedSemaphores();
        }

        #endregion

        #region Image Views
        /// <summary>
        /// Creates one semaphore per swapchain image. Refuses to run while old semaphores still
        /// exist or when there are no images.
        /// </summary>
        private unsafe void CreateRenderFinishedSemaphores()
        {
            if (_renderFinishedSemaphores.Length > 0)
                throw new InvalidOperationException(
                    "Old swapchain presentation semaphores are still live.");

            if (_swapchainImages.Length == 0)
            {
                throw new InvalidOperationException(
                    "Cannot create presentation semaphores without swapchain images.");
            }

            var info = new SemaphoreCreateInfo
            {
                SType = StructureType.SemaphoreCreateInfo
            };

            // Handles start at zero, so after a failure the catch block destroys only the
            // semaphores that were actually created, then rethrows.
            var semaphores = new Semaphore[_swapchainImages.Length];

            try
            {
                for (int i = 0; i < semaphores.Length; i++)
                {
                    Result result = _vk.CreateSemaphore(
                        _device,
                        in info,
                        null,
                        out semaphores[i]);

                    if (result != Result.Success)
                    {
                        throw new InvalidOperationException(
                            $"Failed to create render-finished semaphore {i}: {result}");
                    }
                }

                // The field is set only after every semaphore succeeds, so it never holds a partly
                // filled set.
                _renderFinishedSemaphores = semaphores;
            }
            catch
            {
                foreach (var semaphore in semaphores)
                {
                    if (semaphore.Handle != 0)
                        _vk.DestroySemaphore(_device, semaphore, null);
                }

                throw;
            }
        }

        /// <summary>
        /// Destroys every non-zero semaphore and leaves an empty array, which
        /// CreateRenderFinishedSemaphores requires before it will run again.
        /// </summary>
        private unsafe void DestroyRenderFinishedSemaphores()
        {
            foreach (var semaphore in _renderFinishedSemaphores)
            {
                if (semaphore.Handle != 0)
                    _vk.DestroySemaphore(_device, semaphore, null);
            }

            _renderFinishedSemaphores = Array.Empty<Semaphore>();
        }

        /// <summary>
        /// Creates one plain 2D color view per swapchain image, with identity swizzles, one mip
        /// level and one layer.
        /// </summary>
        private unsafe void CreateImageViews()
        {
            _swapchainImageViews = new ImageView[_swapchainImages.Length];

            for (int i = 0; i < _swapchainImages.Length; i++)
            {
                ImageViewCreateInfo createInfo = new()
                {
                    SType = StructureType.ImageViewCreateInfo,
                    Image = _swapchainImages[i],
                    ViewType = ImageViewType.Type2D,
                    Format = _swapchainImageFormat,
                    Components = new ComponentMapping
                    {
                        R = ComponentSwizzle.Identity,
                        G = ComponentSwizzle.Identity,
                        B = ComponentSwizzle.Identity,
                        A = ComponentSwizzle.Identity,
                    },
                    SubresourceRange = new ImageSubresourceRange
                    {
                        AspectMask = ImageAspectFlags.ColorBit,
                        BaseMipLevel = 0,
                        LevelCount = 1,
                        BaseArrayLayer = 0,
                        LayerCount = 1,
                    }
                };

                // The view is written straight into the array slot. If a later view fails, the
                // earlier ones remain there for CleanupSwapchainResources, and the failed slot
                // stays at zero and is skipped.
                var result = _vk.CreateImageView(_device, ref createInfo, null, out _swapchainImageViews[i]);
                if (result != Result.Success)
                    throw new Exception($"Failed to create image view {i}: {result}");
            }
        }

        #endregion

        #region Render Pass
        /// <summary>
        /// Only optimal-tiling support is checked, since depth images here are used as attachments.
        /// </summary>
        private bool FormatSupportsDepthStencilAttachment(Format format)
        {
            _vk.GetPhysicalDeviceFormatProperties(_physicalDevice, format, out var props);

            const FormatFeatureFlags required =
                FormatFeatureFlags.DepthStencilAttachmentBit;

            return (props.OptimalTilingFeatures & required) == required;
        }


        /// <summary>
        /// Picks a combined depth-stencil format. The 32-bit float depth format is tried first,
        /// then 24-bit depth. A stencil-less depth format is never chosen, so a device without
        /// either throws.
        /// </summary>
        private void ChooseDepthStencilFormat()
        {
            if (FormatSupportsDepthStencilAttachment(Format.D32SfloatS8Uint))
            {
                _depthFormat = Format.D32SfloatS8Uint;
                return;
            }

            if (FormatSupportsDepthStencilAttachment(Format.D24UnormS8Uint))
            {
                _depthFormat = Format.D24UnormS8Uint;
                return;
            }

            throw new Exception("No depth+stencil format is supported for section caps.");
        }

        #endregion

    }
}
