/*
 * Builds the swapchain-side Vulkan objects (render pass, depth and multisample color images,
 * per-image framebuffers, command pools and buffers, and the acquire semaphore and in-flight
 * fence) and starts each raster frame. The sample count in _msaaSamples decides throughout whether
 * two or three attachments are used, and the render pass, framebuffers and clear values must agree
 * on attachment order: color 0, depth 1, resolve 2. CreateRenderPass and CreateDepthResources must
 * run before CreateFramebuffers, which must run before CreateCommandBuffers, because each one
 * reads the previous step's output. TryBeginFrame polls the fence without blocking, frees the
 * previous frame's text images, acquires a swapchain image and starts recording into that image's
 * command buffer. It opens the main render pass itself unless SSAO is on; in that case
 * RenderSsaoFrame records the G-buffer, occlusion and blur passes first and opens the pass
 * afterward.
 */
namespace Teltazo.OpenGL
{
    using Silk.NET.Vulkan;
    using System;
    using System.Threading;
    public unsafe partial class VulkanBackend
    {
        /// <summary>
        /// Describes one graphics subpass whose attachment set depends on the sample count. At 1
        /// sample it has color and depth. With MSAA it has a multisampled color, depth, and a
        /// 1-sample resolve target that is the presentable image.
        /// </summary>
        private void CreateRenderPass()
        {
            // Without MSAA this attachment is the swapchain image itself, so it must end in
            // PresentSrcKhr. With MSAA it is the offscreen multisampled image, which is never
            // presented and stays in ColorAttachmentOptimal.
            AttachmentDescription colorAttachment = new AttachmentDescription
            {
                Format = _swapchainImageFormat,
                Samples = _msaaSamples,
                LoadOp = AttachmentLoadOp.Clear,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.Undefined,
                FinalLayout = _msaaSamples == SampleCountFlags.Count1Bit
                    ? ImageLayout.PresentSrcKhr
                    : ImageLayout.ColorAttachmentOptimal
            };

            // Depth and stencil use the same sample count as color, as Vulkan requires for
            // attachments of one subpass, and both aspects are cleared at load.
            AttachmentDescription depthAttachment = new AttachmentDescription
            {
                Format = _depthFormat,
                Samples = _msaaSamples,
                LoadOp = AttachmentLoadOp.Clear,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.Clear,
                StencilStoreOp = AttachmentStoreOp.Store,
                InitialLayout = ImageLayout.Undefined,
                FinalLayout = ImageLayout.DepthStencilAttachmentOptimal
            };

            // Index 0 refers to the first entry of the attachment array built below;
            // CreateFramebuffers fills its image views in the same order.
            AttachmentReference colorAttachmentRef = new AttachmentReference
            {
                Attachment = 0,
                Layout = ImageLayout.ColorAttachmentOptimal
            };

            // Index 1 is the depth attachment in both the 2- and 3-attachment layouts, so one
            // reference serves both branches.
            AttachmentReference depthAttachmentRef = new AttachmentReference
            {
                Attachment = 1,
                Layout = ImageLayout.DepthStencilAttachmentOptimal
            };

            // These are filled by whichever branch runs and are read by the create info further
            // down.
            AttachmentDescription* pAttachments;
            uint attachmentCount;
            SubpassDescription subpass;

            // At Count1Bit there is nothing to resolve, so only color and depth are described.
            if (_msaaSamples == SampleCountFlags.Count1Bit)
            {
                // The stackalloc buffer lives until the method returns, so the pointer stays
                // usable when CreateRenderPass is called below.
                AttachmentDescription* twoAttachments = stackalloc AttachmentDescription[2];
                twoAttachments[0] = colorAttachment;
                twoAttachments[1] = depthAttachment;
                pAttachments = twoAttachments;
                attachmentCount = 2;
                subpass = new SubpassDescription
                {
                    PipelineBindPoint = PipelineBindPoint.Graphics,
                    ColorAttachmentCount = 1,
                    PColorAttachments = &colorAttachmentRef,
                    PDepthStencilAttachment = &depthAttachmentRef
                };
            }
            else
            {
                // MSAA: resolve to 1-sample swapchain
                AttachmentDescription resolveAttachment = new AttachmentDescription
                {
                    Format = _swapchainImageFormat,
                    Samples = SampleCountFlags.Count1Bit,
                    LoadOp = AttachmentLoadOp.DontCare,
                    StoreOp = AttachmentStoreOp.Store,
                    StencilLoadOp = AttachmentLoadOp.DontCare,
                    StencilStoreOp = AttachmentStoreOp.DontCare,
                    InitialLayout = ImageLayout.Undefined,
                    FinalLayout = ImageLayout.PresentSrcKhr
                };

                // Order must match the framebuffer views: multisampled color, depth, then the
                // swapchain image as resolve target.
                AttachmentDescription* threeAttachments = stackalloc AttachmentDescription[3];
                threeAttachments[0] = colorAttachment;
                threeAttachments[1] = depthAttachment;
                threeAttachments[2] = resolveAttachment;
                pAttachments = threeAttachments;
                attachmentCount = 3;

                // Resolve reference 2 pairs with color reference 0; at the end of the subpass the
                // multisampled color is resolved into attachment 2.
                AttachmentReference resolveAttachmentRef = new AttachmentReference
                {
                    Attachment = 2,
                    Layout = ImageLayout.ColorAttachmentOptimal
                };

                subpass = new SubpassDescription
                {
                    PipelineBindPoint = PipelineBindPoint.Graphics,
                    ColorAttachmentCount = 1,
                    PColorAttachments = &colorAttachmentRef,
                    PResolveAttachments = &resolveAttachmentRef,
                    PDepthStencilAttachment = &depthAttachmentRef
                };
            }

            // Makes the subpass's color and depth writes wait for earlier work outside the render
            // pass at the color output and early fragment test stages.
            SubpassDependency dependency = new SubpassDependency
            {
                SrcSubpass = Vk.SubpassExternal,
                DstSubpass = 0,
                SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.EarlyFragmentTestsBit,
                SrcAccessMask = 0,
                DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.EarlyFragmentTestsBit,
                DstAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.DepthStencilAttachmentWriteBit
            };

            // Exactly one subpass and one dependency; attachmentCount is 2 or 3 depending on the
            // branch taken above.
            RenderPassCreateInfo renderPassInfo = new RenderPassCreateInfo
            {
                SType = StructureType.RenderPassCreateInfo,
                AttachmentCount = attachmentCount,
                PAttachments = pAttachments,
                SubpassCount = 1,
                PSubpasses = &subpass,
                DependencyCount = 1,
                PDependencies = &dependency
            };

            // The handle is written straight into _renderPass, which CreateFramebuffers and
            // BeginSwapchainRenderPass read later.
            Result result = _vk!.CreateRenderPass(_device, &renderPassInfo, null, out _renderPass);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create render pass: {result}");
            }
        }

        /// <summary>
        /// Creates the depth image and, only under MSAA, the multisampled color image, both at the
        /// current swapchain extent. These must be rebuilt whenever the extent or sample count
        /// changes, because the framebuffers reference their views.
        /// </summary>
        private void CreateDepthResources()
        {
            // Depth uses _msaaSamples so it matches the color attachment's sample count in the
            // render pass.
            CreateImage(
                _swapchainExtent.Width,
                _swapchainExtent.Height,
                _depthFormat,
                _msaaSamples,
                ImageTiling.Optimal,
                ImageUsageFlags.DepthStencilAttachmentBit,
                MemoryPropertyFlags.DeviceLocalBit,
                out _depthImage,
                out _depthImageAllocation);

            // The view covers both the depth and the stencil aspects, so _depthFormat must be a
            // combined depth-stencil format.
            _depthImageView = CreateImageView(_depthImage, _depthFormat, ImageAspectFlags.DepthBit | ImageAspectFlags.StencilBit);

            // MSAA color image (only needed when MSAA is enabled)
            if (_msaaSamples != SampleCountFlags.Count1Bit)
            {
                // This image is attachment 0 of the MSAA render pass; the swapchain images only
                // receive its resolved result.
                CreateImage(
                    _swapchainExtent.Width,
                    _swapchainExtent.Height,
                    _swapchainImageFormat,
                    _msaaSamples,
                    ImageTiling.Optimal,
                    ImageUsageFlags.ColorAttachmentBit,
                    MemoryPropertyFlags.DeviceLocalBit,
                    out _colorImage,
                    out _colorImageAllocation);

                _colorImageView = CreateImageView(_colorImage, _swapchainImageFormat, ImageAspectFlags.ColorBit);
            }
            else
            {
                // At 1 sample the color fields are set to null handles, so no stale image,
                // allocation or view is kept.
                _colorImage = default;
                _colorImageAllocation = default;
                _colorImageView = default;
            }
        }

        /// <summary>
        /// Returns the index of the first device memory type that is both allowed by the typeFilter
        /// bitmask and has every requested property flag. For example, typeFilter 0b0110 allows
        /// types 1 and 2. If type 1 lacks DeviceLocal and type 2 has it, a DeviceLocal request
        /// returns 2. When no type qualifies, it throws instead of returning a default.
        /// </summary>
        public uint FindMemoryType(uint typeFilter, MemoryPropertyFlags properties)
        {
            _vk!.GetPhysicalDeviceMemoryProperties(_physicalDevice, out PhysicalDeviceMemoryProperties memProperties);

            for (uint i = 0; i < memProperties.MemoryTypeCount; i++)
            {
                // Bit i of typeFilter marks type i as allowed. The flag test requires all bits of
                // properties to be present, not just any one of them.
                if ((typeFilter & (1 << (int)i)) != 0 &&
                    (memProperties.MemoryTypes[(int)i].PropertyFlags & properties) == properties)
                {
                    return i;
                }
            }

            throw new Exception("Failed to find suitable memory type");
        }

        /// <summary>
        /// Creates a 2D image with one mip level and one array layer in exclusive sharing mode. It
        /// then lets ImageAllocator allocate and bind memory that has the required properties and
        /// asks for no extra preferred ones.
        /// </summary>
        public void CreateImage(
            uint width,
            uint height,
            Format format,
            SampleCountFlags samples,
            ImageTiling tiling,
            ImageUsageFlags usage,
            MemoryPropertyFlags properties,
            out Image image,
            out VulkanMemoryAllocation allocation)
        {
            ImageCreateInfo imageInfo = new ImageCreateInfo
            {
                SType = StructureType.ImageCreateInfo,
                ImageType = ImageType.Type2D,
                Extent = new Extent3D
                {
                    Width = width,
                    Height = height,
                    Depth = 1
                },
                MipLevels = 1,
                ArrayLayers = 1,
                Format = format,
                Tiling = tiling,
                InitialLayout = ImageLayout.Undefined,
                Usage = usage,
                SharingMode = SharingMode.Exclusive,
                Samples = samples
            };

            // The image handle is returned through the out parameter before any memory exists; it
            // has no usable storage until the allocation call below binds some.
            Result result = _vk!.CreateImage(_device, &imageInfo, null, out image);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create image: {result}");
            }

            // Passing 0 as preferredProperties means only the required flags in properties limit
            // the choice of memory.
            allocation = ImageAllocator.AllocateAndBindImage(
                image,
                properties,
                preferredProperties: 0);
        }

        /// <summary>
        /// Builds a 2D view of mip 0 and layer 0 only, which matches the single-level, single-layer
        /// images CreateImage makes. The caller owns the returned view.
        /// </summary>
        public ImageView CreateImageView(Image image, Format format, ImageAspectFlags aspectFlags)
        {
            ImageViewCreateInfo viewInfo = new ImageViewCreateInfo
            {
                SType = StructureType.ImageViewCreateInfo,
                Image = image,
                ViewType = ImageViewType.Type2D,
                Format = format,
                SubresourceRange = new ImageSubresourceRange
                {
                    AspectMask = aspectFlags,
                    BaseMipLevel = 0,
                    LevelCount = 1,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                }
            };

            Result result = _vk!.CreateImageView(_device, &viewInfo, null, out ImageView imageView);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create image view: {result}");
            }

            return imageView;
        }

        /// <summary>
        /// Builds one framebuffer per swapchain image view. All of them share the single depth view
        /// and, under MSAA, the single multisampled color view; only the presentable image differs
        /// between them.
        /// </summary>
        private void CreateFramebuffers()
        {
            // The array length equals the swapchain image count; CreateCommandBuffers sizes its
            // array from it, so image index, framebuffer index and command buffer index all line
            // up.
            _framebuffers = new Framebuffer[_swapchainImageViews!.Length];

            for (int i = 0; i < _swapchainImageViews.Length; i++)
            {
                FramebufferCreateInfo framebufferInfo = new FramebufferCreateInfo
                {
                    SType = StructureType.FramebufferCreateInfo,
                    RenderPass = _renderPass,
                    Width = _swapchainExtent.Width,
                    Height = _swapchainExtent.Height,
                    Layers = 1
                };

                // This branch must test the same condition as CreateRenderPass, or the view count
                // will not match the render pass's attachment count.
                if (_msaaSamples == SampleCountFlags.Count1Bit)
                {
                    // No MSAA: color attachment + depth stencil attachment
                    ImageView* pAttachments = stackalloc ImageView[2];
                    pAttachments[0] = _swapchainImageViews[i];
                    pAttachments[1] = _depthImageView;

                    framebufferInfo.AttachmentCount = 2;
                    framebufferInfo.PAttachments = pAttachments;
                }
                else
                {
                    // MSAA: color (MSAA) + depth + resolve (1-sample swapchain)
                    ImageView* pAttachments = stackalloc ImageView[3];
                    // Views follow the render pass order: multisampled color at 0, depth at 1, and
                    // the swapchain image at 2 as resolve target.
                    pAttachments[0] = _colorImageView;
                    pAttachments[1] = _depthImageView;
                    pAttachments[2] = _swapchainImageViews[i];

                    framebufferInfo.AttachmentCount = 3;
                    framebufferInfo.PAttachments = pAttachments;
                }

                // Each handle goes into its slot of _framebuffers. If creation fails, the
                // exception leaves the framebuffers already made in that array.
                Result result = _vk!.CreateFramebuffer(_device, &framebufferInfo, null, out _framebuffers[i]);
                if (result != Result.Success)
                {
                    throw new Exception($"Failed to create framebuffer {i}: {result}");
                }
            }
        }

        /// <summary>
        /// Creates the main command pool on the first queue family that reports graphics support.
        /// Enumeration uses the usual two calls: count first, then fill.
        /// </summary>
        private void CreateCommandPool()
        {
            uint queueFamilyCount = 0;
            _vk!.GetPhysicalDeviceQueueFamilyProperties(_physicalDevice, &queueFamilyCount, null);
            QueueFamilyProperties[] queueFamilies = new QueueFamilyProperties[queueFamilyCount];
            fixed (QueueFamilyProperties* pQueueFamilies = queueFamilies)
            {
                _vk.GetPhysicalDeviceQueueFamilyProperties(_physicalDevice, &queueFamilyCount, pQueueFamilies);
            }

            // Stays 0 if no family has the graphics bit, so family 0 is used in that case.
            uint graphicsFamily = 0;
            for (uint i = 0; i < queueFamilyCount; i++)
            {
                if ((queueFamilies[i].QueueFlags & QueueFlags.GraphicsBit) != 0)
                {
                    graphicsFamily = i;
                    break;
                }
            }

            CommandPoolCreateInfo poolInfo = new CommandPoolCreateInfo
            {
                SType = StructureType.CommandPoolCreateInfo,
                QueueFamilyIndex = graphicsFamily,
                Flags = CommandPoolCreateFlags.ResetCommandBufferBit
            };

            Result result = _vk.CreateCommandPool(_device, &poolInfo, null, out _commandPool);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create command pool: {result}");
            }
        }

        /// <summary>
        /// Creates a second pool on the same graphics family for short-lived, one-shot command
        /// buffers. A non-zero handle means the pool already exists, so repeated calls create
        /// nothing.
        /// </summary>
        private void CreateTransferCommandPool()
        {
            // Already created
            if (_transferCommandPool.Handle != 0)
                return;

            uint queueFamilyCount = 0;
            _vk!.GetPhysicalDeviceQueueFamilyProperties(_physicalDevice, &queueFamilyCount, null);
            QueueFamilyProperties[] queueFamilies = new QueueFamilyProperties[queueFamilyCount];
            fixed (QueueFamilyProperties* pQueueFamilies = queueFamilies)
            {
                _vk.GetPhysicalDeviceQueueFamilyProperties(_physicalDevice, &queueFamilyCount, pQueueFamilies);
            }

            uint graphicsFamily = 0;
            for (uint i = 0; i < queueFamilyCount; i++)
            {
                if ((queueFamilies[i].QueueFlags & QueueFlags.GraphicsBit) != 0)
                {
                    graphicsFamily = i;
                    break;
                }
            }

            // Create dedicated transfer pool with RESET bit flag
            CommandPoolCreateInfo poolInfo = new CommandPoolCreateInfo
            {
                SType = StructureType.CommandPoolCreateInfo,
                QueueFamilyIndex = graphicsFamily,
                Flags = CommandPoolCreateFlags.TransientBit | CommandPoolCreateFlags.ResetCommandBufferBit
            };

            Result result = _vk.CreateCommandPool(_device, &poolInfo, null, out _transferCommandPool);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create transfer command pool: {result}");
            }
        }

        /// <summary>
        /// Returns the pool for one-shot command buffers, creating the transfer pool on first use.
        /// If its handle is still 0 after that, it returns the main _commandPool instead.
        /// </summary>
        private CommandPool GetOneShotCommandPool()
        {
            // Lazy creation of transfer pool on first use
            if (_transferCommandPool.Handle == 0)
            {
                CreateTransferCommandPool();
            }

            // Fallback to main command pool if transfer pool creation failed
            if (_transferCommandPool.Handle == 0)
            {
                return _commandPool;
            }

            return _transferCommandPool;
        }

        /// <summary>
        /// Allocates one primary command buffer per framebuffer from the main pool, so
        /// TryBeginFrame can use the acquired image index for both arrays.
        /// </summary>
        private void CreateCommandBuffers()
        {
            _commandBuffers = new CommandBuffer[_framebuffers!.Length];

            CommandBufferAllocateInfo allocInfo = new CommandBufferAllocateInfo
            {
                SType = StructureType.CommandBufferAllocateInfo,
                CommandPool = _commandPool,
                Level = CommandBufferLevel.Primary,
                CommandBufferCount = (uint)_commandBuffers.Length
            };

            // Pinning the array lets Vulkan write the handles directly into _commandBuffers.
            fixed (CommandBuffer* pCommandBuffers = _commandBuffers)
            {
                Result result = _vk!.AllocateCommandBuffers(_device, &allocInfo, pCommandBuffers);
                if (result != Result.Success)
                {
                    throw new Exception($"Failed to allocate command buffers: {result}");
                }
            }
        }

        /// <summary>
        /// Creates one acquire semaphore and one in-flight fence, which all swapchain images share.
        /// </summary>
        private void CreateSyncObjects()
        {
            SemaphoreCreateInfo semaphoreInfo = new SemaphoreCreateInfo
            {
                SType = StructureType.SemaphoreCreateInfo
            };

            FenceCreateInfo fenceInfo = new FenceCreateInfo
            {
                SType = StructureType.FenceCreateInfo,
                Flags = FenceCreateFlags.SignaledBit
            };

            if (_vk!.CreateSemaphore(_device, &semaphoreInfo, null, out _imageAvailableSemaphore) != Result.Success)
            {
                throw new Exception("Failed to create image available semaphore");
            }

            if (_vk.CreateFence(_device, &fenceInfo, null, out _inFlightFence) != Result.Success)
            {
                throw new Exception("Failed to create in-flight fence");
            }
        }

        /// <summary>
        /// Unsignals the in-flight fence before a submission that will signal it. A lost device
        /// goes through CheckDeviceResult before the fence is touched.
        /// </summary>
        private void ResetInFlightFenceForSubmit()
        {
            if (IsDeviceLost)
                CheckDeviceResult(Result.ErrorDeviceLost, "reset in-flight fence");

            Result resetFenceResult = _vk!.ResetFences(_device, 1, ref _inFlightFence);
            CheckDeviceResult(resetFenceResult, "reset in-flight fence");
        }

        /// <summary>
        /// Replaces the in-flight fence with a newly created signaled one, so the next
        /// TryBeginFrame's status check returns Success without waiting on any submission. Nothing
        /// is done once the device is lost.
        /// </summary>
        private void RestoreSignaledInFlightFence()
        {
            if (IsDeviceLost)
                return;

            if (_inFlightFence.Handle != 0)
            {
                _vk!.DestroyFence(_device, _inFlightFence, null);
                _inFlightFence = default;
            }

            FenceCreateInfo fenceInfo = new FenceCreateInfo
            {
                SType = StructureType.FenceCreateInfo,
                Flags = FenceCreateFlags.SignaledBit
            };

            // The new handle overwrites _inFlightFence, which was set to default above after the
            // old fence was destroyed.
            Result result = _vk!.CreateFence(_device, &fenceInfo, null, out _inFlightFence);
            if (result != Result.Success)
                throw new Exception($"Failed to restore in-flight fence: {result}");
        }

        /// <summary>
        /// Creates the SSAO manager lazily at the current swapchain size. The field is set only
        /// after Initialize and the radius assignment both succeed, so a half-built manager is
        /// never published.
        /// </summary>
        private void TryInitializeSsao()
        {
            if (_ssaoManager != null)
                return;

            // Reading _vk into a local once means the null check and the Initialize call use the
            // same instance.
            Vk? vk = _vk;
            if (vk == null)
                return;

            try
            {
                SSAOManager ssaoManager = new();
                ssaoManager.Initialize(vk, _device, _physicalDevice, _swapchainExtent.Width, _swapchainExtent.Height);
                ssaoManager.Resources.Radius = _ssaoRadius;
                _ssaoManager = ssaoManager;
            }
            catch (Exception ex)
            {
                try { _ssaoManager?.Dispose(); } catch { }
                // On failure SSAO is switched off in _ssaoEnabled, so TryBeginFrame does not retry
                // initialization every frame; the exception goes to the overlay diagnostics and is
                // not rethrown.
                _ssaoManager = null;
                _ssaoEnabled = false;
                VulkanOverlayDiagnostics.SsaoInitializationFailed(ex);
            }
        }

        /// <summary>
        /// Opens the main render pass on the framebuffer of the given image and marks it active.
        /// When drawBackground is set, it draws the background gradient and the viewport-effects
        /// ground inside the pass, before any scene geometry.
        /// </summary>
        private void BeginSwapchainRenderPass(CommandBuffer commandBuffer, uint imageIndex, bool drawBackground)
        {
            // Entry 0 clears color to an opaque gray with all three channels at 0.7, and entry 1
            // clears depth to 0.0 and stencil to 0. Two entries are enough even with MSAA, because
            // the resolve attachment at index 2 is not cleared on load.
            ClearValue* clearValues = stackalloc ClearValue[2];
            clearValues[0] = new ClearValue
            {
                Color = new ClearColorValue { Float32_0 = 0.7f, Float32_1 = 0.7f, Float32_2 = 0.7f, Float32_3 = 1.0f }
            };
            clearValues[1] = new ClearValue
            {
                DepthStencil = new ClearDepthStencilValue { Depth = 0.0f, Stencil = 0 }
            };

            RenderPassBeginInfo renderPassInfo = new RenderPassBeginInfo
            {
                SType = StructureType.RenderPassBeginInfo,
                RenderPass = _renderPass,
                Framebuffer = _framebuffers![imageIndex],
                RenderArea = new Rect2D
                {
                    Offset = new Offset2D { X = 0, Y = 0 },
                    Extent = _swapchainExtent
                },
                ClearValueCount = 2,
                PClearValues = clearValues
            };

            _vk!.CmdBeginRenderPass(commandBuffer, &renderPassInfo, SubpassContents.Inline);
            // Recorded so later code can tell whether the main pass is open; TryBeginFrame clears
            // it at frame start and on failure.
            _mainRenderPassActive = true;

            if (drawBackground)
            {
                BackgroundPipeline.Instance.DrawBackgroundGradient();
                DrawViewportEffectsGround(commandBuffer);
            }
        }


        /// <summary>
        /// Public entry point that starts a frame without a pre-recording callback; clear decides
        /// whether the background is drawn when the pass opens.
        /// </summary>
        public bool BeginFrame(bool clear)
        {
            return TryBeginFrame(clear, null);
        }

        /// <summary>
        /// Returns true only when a swapchain image has been acquired, its command buffer is
        /// recording and the raster GPU-work lease is stored in _rasterGpuWork. Every false return
        /// leaves no recording open and releases the lease. A false return caused by waiting on
        /// other work also calls RequestViewportEffectsRetry so the frame is attempted again.
        /// </summary>
        internal bool TryBeginFrame(bool clear, Action? prepareBeforeRecording)
        {
            if (_disposed || IsDeviceLost)
                return false;

            // Marks that a raster frame is wanted before the resize attempt; the flag is cleared
            // once the fence check passes, or right away when the pending size is zero.
            Volatile.Write(ref _rasterFrameRequested, 1);
            if (!TryApplyPendingResize())
            {
                SwapchainResizeRequest? pending = Volatile.Read(ref _pendingResize);
                // A pending resize with a zero width or height gives no drawable surface, so no
                // retry is requested. Otherwise, including when nothing is pending, the frame is
                // retried later.
                if (pending == null || (pending.Width > 0 && pending.Height > 0))
                    RequestViewportEffectsRetry();
                else
                    Volatile.Write(ref _rasterFrameRequested, 0);
                return false;
            }

            // Everything from lease acquisition to the start of recording runs under
            // _frameLifecycleSync, so two frame starts cannot interleave.
            lock (_frameLifecycleSync)
            {
                if (_khrSwapchain == null)
                    throw new InvalidOperationException("Vulkan not initialized");

                if (!TryAcquireGpuWork(GpuWorkKind.Raster, out GpuWorkLease rasterLease))
                {
                    RequestViewportEffectsRetry();
                    return false;
                }

                // rasterFrameStarted tells the finally block whether the lease now belongs to
                // _rasterGpuWork. dynamicStateReset records that BeginCommandBuffer succeeded, so
                // the catch knows a recording must be reset.
                bool rasterFrameStarted = false;
                bool dynamicStateReset = false;
                CommandBuffer commandBuffer = default;

                try
                {
                    // Raster recording waits while RT submissions are outstanding; a retry is
                    // queued instead.
                    if (HasPendingRtSubmissions)
                    {
                        RequestViewportEffectsRetry();
                        return false;
                    }

                    // GetFenceStatus polls without blocking. NotReady means the previous
                    // submission is still running, so the call returns false and retries instead
                    // of stalling the caller's thread.
                    Result fenceResult = _vk!.GetFenceStatus(_device, _inFlightFence);
                    if (ObserveDeviceResult(fenceResult, "query completion before raster preparation") == Result.ErrorDeviceLost)
                        return false;
                    if (fenceResult == Result.NotReady)
                    {
                        RequestViewportEffectsRetry();
                        return false;
                    }
                    if (fenceResult != Result.Success)
                        throw new Exception($"Failed querying in-flight fence: {fenceResult}");

                    // From here the fence is known to be signaled, so the previous frame's GPU
                    // work is done and its resources can be recycled below.
                    Volatile.Write(ref _rasterFrameRequested, 0);
                    if (!ResetRecordedGraphicsCommands("reset graphics commands before raster preparation"))
                        return false;

                    _viewportDeferredRepaint?.Acknowledge();
                    // The caller's callback runs after old commands are reset and before
                    // PrepareViewportEffectsFrame and any recording; a device loss during
                    // preparation is checked right after.
                    prepareBeforeRecording?.Invoke();
                    PrepareViewportEffectsFrame();
                    if (IsDeviceLost)
                        return false;

                    ProcessDeferredFrees();
                    _frameSerial++;

                    // Text images collected during the previous frame are destroyed here, now that
                    // the fence shows the GPU no longer uses them. Each handle is checked for 0
                    // and each allocation for IsValid, so partly filled entries are handled too.
                    if (_liveTextImages.Count > 0)
                    {
                        foreach (TextImage textImage in _liveTextImages)
                        {
                            if (textImage.View.Handle != 0)
                                _vk.DestroyImageView(_device, textImage.View, null);
                            if (textImage.Image.Handle != 0)
                                _vk.DestroyImage(_device, textImage.Image, null);
                            if (textImage.Allocation.IsValid)
                            {
                                FreeImageAllocation(textImage.Allocation);
                                textImage.Allocation = default;
                            }
                            if (textImage.VertexBuffer.Handle != 0)
                            {
                                VulkanFrameCallCounters.NoteDestroyBuffer();
                                _vk.DestroyBuffer(_device, textImage.VertexBuffer, null);
                            }
                            if (textImage.VertexAllocation.IsValid)
                            {
                                FreeBufferAllocation(textImage.VertexAllocation);
                                textImage.VertexAllocation = default;
                            }
                        }
                        _liveTextImages.Clear();
                    }

                    if (_commandBuffers == null || _commandBuffers.Length == 0)
                        return false;

                    uint imageIndex = 0;
                    // The timeout is ulong.MaxValue, so acquisition may block until an image is
                    // free; _imageAvailableSemaphore is signaled when the image is ready.
                    Result acquireResult = _khrSwapchain.AcquireNextImage(
                        _device, _swapchain, ulong.MaxValue, _imageAvailableSemaphore, default, ref imageIndex);
                    if (ObserveDeviceResult(acquireResult, "acquire viewport image") == Result.ErrorDeviceLost)
                        return false;

                    // OutOfDate gives no usable image, so recreation is requested and the frame is
                    // abandoned. Suboptimal still returns a usable image, so the frame goes on and
                    // recreation is only scheduled.
                    if (acquireResult == Result.ErrorOutOfDateKhr)
                    {
                        RequestSwapchainRecreate();
                        return false;
                    }
                    if (acquireResult != Result.Success && acquireResult != Result.SuboptimalKhr)
                        throw new Exception($"Failed to acquire viewport image: {acquireResult}");
                    if (acquireResult == Result.SuboptimalKhr)
                        RequestSwapchainRecreate();

                    _currentFrame = imageIndex;
                    // Guards against an image index with no matching command buffer, for example
                    // when the arrays do not match the swapchain's current image count.
                    if (imageIndex >= _commandBuffers.Length)
                        return false;

                    commandBuffer = _commandBuffers[imageIndex];
                    // The buffer may still hold commands from the last time this image was used;
                    // resetting it needs the pool's ResetCommandBufferBit.
                    fenceResult = _vk.ResetCommandBuffer(commandBuffer, CommandBufferResetFlags.None);
                    ObserveDeviceResult(fenceResult, "reset raster command");
                    if (fenceResult != Result.Success)
                        throw new Exception($"Failed to reset frame command buffer: {fenceResult}");

                    // No flags are set, so the buffer is recorded for a normal submit after being
                    // reset above.
                    CommandBufferBeginInfo beginInfo = new CommandBufferBeginInfo
                    {
                        SType = StructureType.CommandBufferBeginInfo
                    };
                    fenceResult = _vk.BeginCommandBuffer(commandBuffer, &beginInfo);
                    ObserveDeviceResult(fenceResult, "begin raster command buffer");
                    if (fenceResult != Result.Success)
                        throw new Exception($"Failed to begin frame command buffer: {fenceResult}");
                    dynamicStateReset = true;

                    // _inRenderLoop is set and the main pass is marked closed until
                    // BeginSwapchainRenderPass opens it.
                    _inRenderLoop = true;
                    _mainRenderPassActive = false;

                    // The manager is created lazily on the first frame that asks for SSAO; if
                    // creation fails, _ssaoEnabled is cleared and the frame continues without
                    // SSAO.
                    if (_ssaoEnabled && _ssaoManager == null)
                        TryInitializeSsao();

                    // With SSAO on, the main pass must not be open yet, because RenderSsaoFrame
                    // records its own G-buffer and occlusion passes first and then opens the
                    // swapchain pass itself.
                    if (!SsaoEnabled)
                        BeginSwapchainRenderPass(commandBuffer, imageIndex, clear);

                    // The lease moves to _rasterGpuWork, and rasterFrameStarted stops the finally
                    // block from releasing it.
                    _rasterGpuWork = rasterLease;
                    rasterFrameStarted = true;
                    return true;
                }
                catch
                {
                    _mainRenderPassActive = false;
                    _inRenderLoop = false;
                    // If recording had begun, the half-recorded buffer is reset; on a lost device
                    // the reset is skipped and the exception is swallowed, so callers just see
                    // false.
                    if (dynamicStateReset && !IsDeviceLost)
                        _vk!.ResetCommandBuffer(commandBuffer, CommandBufferResetFlags.None);
                    if (IsDeviceLost)
                        return false;
                    throw;
                }
                finally
                {
                    // Runs on every exit that did not finish starting the frame, including early
                    // returns and exceptions, so the lease is never held by a frame that did not
                    // start.
                    if (!rasterFrameStarted)
                        ReleaseGpuWork(rasterLease);
                }
            }
        }

        /// <summary>
        /// Records the SSAO frame into a buffer that is already recording and has no pass open:
        /// G-buffer pass, occlusion pass, blur, then the main swapchain pass with the scene and the
        /// SSAO apply step. Radius and bias are recomputed each frame from the scene diagonal.
        /// </summary>
        public void RenderSsaoFrame(CommandBuffer commandBuffer)
        {
            if (!SsaoEnabled || _ssaoManager == null || _vk == null)
                return;

            _ssaoManager.LogCompletedDiagnosticReadback();

            Teltazo.SolidsSharp.Core.IwTArray<ShaderIBMesh> sceneDrawables = VulkanPipelineMaster.GetSceneDrawables();
            float sceneDiagonal = RasterSsaoGeometry.SceneDiagonal(sceneDrawables);
            SsaoRadius = ResolveRasterSsaoRadius(sceneDiagonal, _rasterSsaoRadiusModelPercent);
            _ssaoManager.Resources.Bias = ResolveRasterSsaoBias(sceneDiagonal);

            // SetViewport restores the full swapchain extent before each pass below, so whatever
            // size a previous pass left does not carry over.
            _ssaoManager.BeginGBufferPass(commandBuffer);
            SetViewport(0, 0, (int)_swapchainExtent.Width, (int)_swapchainExtent.Height);
            int sceneCalls = _ssaoManager.DrawSceneToGBuffer(commandBuffer, sceneDrawables);
            _ssaoManager.EndGBufferPass(commandBuffer);

            // If nothing was drawn into the G-buffer, the occlusion and blur passes are skipped
            // and the frame is drawn as a plain scene pass with background.
            if (sceneCalls == 0)
            {
                BeginSwapchainRenderPass(commandBuffer, _currentFrame, drawBackground: true);
                SetViewport(0, 0, (int)_swapchainExtent.Width, (int)_swapchainExtent.Height);
                VulkanPipelineMaster.OnRender(commandBuffer, "scene");
                return;
            }

            // Keep SSAO sampleable before opening the swapchain default pass.
            BarrierGBufferForSsaoRead(commandBuffer);

            // The shared projection is copied so the flip below leaves
            // GLSLShader.ProjectionMatrixFloat unchanged. Negating element 5, the Y scale of the
            // 4x4 matrix, flips Y from OpenGL's upward clip space to Vulkan's downward one.
            float[] projection = new float[16];
            Array.Copy(GLSLShader.ProjectionMatrixFloat, projection, 16);
            projection[5] = -projection[5];

            SetViewport(0, 0, (int)_swapchainExtent.Width, (int)_swapchainExtent.Height);
            _ssaoManager.RenderSSAOPass(commandBuffer, projection);

            // Makes the raw occlusion result visible to fragment shader reads before the optional
            // readback and the blur sample it.
            BarrierColorForShaderRead(commandBuffer, _ssaoManager.Resources.SSAOTexture);
            bool rawReadbackRecorded = _ssaoManager.TryRecordRawDiagnosticReadback(commandBuffer);

            SetViewport(0, 0, (int)_swapchainExtent.Width, (int)_swapchainExtent.Height);
            _ssaoManager.RenderBlurPass(commandBuffer);

            // Short-circuit: if the raw readback was not recorded, the second readback is not
            // attempted and a barrier is added. If the raw readback was recorded and the second
            // one also records, no barrier is added. If only the second one fails, the barrier is
            // added.
            if (!rawReadbackRecorded || !_ssaoManager.TryRecordDiagnosticReadback(commandBuffer))
                BarrierColorForShaderRead(commandBuffer, _ssaoManager.Resources.SSAOTexture);

            // The scene is drawn into the main pass first, and the blurred occlusion is applied
            // afterward in the same pass with _ssaoStrength.
            BeginSwapchainRenderPass(commandBuffer, _currentFrame, drawBackground: true);
            SetViewport(0, 0, (int)_swapchainExtent.Width, (int)_swapchainExtent.Height);
            VulkanPipelineMaster.OnRender(commandBuffer, "scene");

            SetViewport(0, 0, (int)_swapchainExtent.Width, (int)_swapchainExtent.Height);
            _ssaoManager.RenderApply(commandBuffer, _ssaoStrength);
            // Values use the round-trip "R" format; the detail text is formatted with the
            // invariant culture so decimal separators do not depend on locale.
            VulkanOverlayDiagnostics.Status(
                "SSAO_FRAME",
                $"{_swapchainExtent.Width}x{_swapchainExtent.Height}:{_ssaoStrength:R}:{_ssaoManager.Resources.Radius:R}:{_ssaoManager.Resources.Bias:R}:{_rasterSsaoRadiusModelPercent:R}:{sceneDiagonal:R}",
                FormattableString.Invariant(
                    $"extent={_swapchainExtent.Width}x{_swapchainExtent.Height} sequence=GBuffer>Calculate>BlurHorizontal>BlurVertical>Apply strength={_ssaoStrength:R} radius={_ssaoManager.Resources.Radius:R} bias={_ssaoManager.Resources.Bias:R} radiusModelPercent={_rasterSsaoRadiusModelPercent:R} sceneDiagonal={sceneDiagonal:R}"));
        }

        /// <summary>
        /// Adds an execution and memory dependency without changing layout: old and new layouts are
        /// both ShaderReadOnlyOptimal. Color writes at the color output stage become visible to
        /// fragment shader reads. A null image handle is skipped and nothing is recorded.
        /// </summary>
        private void BarrierColorForShaderRead(CommandBuffer commandBuffer, Image image)
        {
            if (image.Handle == 0)
                return;

            ImageSubresourceRange range = new()
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = 1
            };

            ImageMemoryBarrier barrier = new()
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = ImageLayout.ShaderReadOnlyOptimal,
                NewLayout = ImageLayout.ShaderReadOnlyOptimal,
                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                Image = image,
                SubresourceRange = range,
                SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = AccessFlags.ShaderReadBit
            };

            _vk!.CmdPipelineBarrier(
                commandBuffer,
                PipelineStageFlags.ColorAttachmentOutputBit,
                PipelineStageFlags.FragmentShaderBit,
                0, 0, null, 0, null, 1, &barrier);
        }
    }
}
