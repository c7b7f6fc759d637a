/*
 * Manages the lifetimes of the Vulkan backend's GPU objects and drives an off-screen picking pass
 * that writes a face id and an object id for each pixel. Textures are uploaded through a temporary
 * host-visible staging buffer into device-local images. Dispose drains the device and tears
 * objects down in dependency order, ending with the device and then the instance. A pick runs as
 * TryBeginPickingFrame, then the caller records draws, then EndPickingFrame or AbortPickingFrame,
 * then ReleasePickingFrame. A GpuWorkLease taken at the start ties these calls together, and the
 * picking render pass, id images, framebuffer and staging buffers are created lazily and kept in
 * fields of the partial class.
 */
using System;
using System.Threading;
using Silk.NET.Vulkan;
using Silk.NET.Core.Native;

namespace Teltazo.OpenGL
{
    public partial class VulkanBackend
    {
        /// <summary>
        /// Uploads raw BGRA pixel data into a sampled, device-local texture image.
        /// </summary>
        internal unsafe VulkanTextureInfo CreateTexture(byte[] data, int width, int height, bool hasAlpha)
        {
            // Both checks run before any Vulkan object is created, so bad input leaves no
            // half-built image behind.
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(nameof(width), "Texture dimensions must be positive.");

            // The staging buffer and the copy size come from the array length, not from width and
            // height; with the four-byte B8G8R8A8 format, a 64 by 32 texture arrives as 64 * 32 *
            // 4 = 8192 bytes.
            ulong imageSize = (ulong)data.Length;
            _nextResourceId++;

            var texture = new VulkanTextureInfo();

            // The usage flags allow the image only to be a transfer target and to be sampled, with
            // a single mip level and layer; its contents start undefined until the copy fills
            // them.
            var imageInfo = new ImageCreateInfo
            {
                SType = StructureType.ImageCreateInfo,
                ImageType = ImageType.Type2D,
                Extent = new Extent3D
                {
                    Width = (uint)width,
                    Height = (uint)height,
                    Depth = 1
                },
                MipLevels = 1,
                ArrayLayers = 1,
                Format = Format.B8G8R8A8Unorm,
                Tiling = ImageTiling.Optimal,
                InitialLayout = ImageLayout.Undefined,
                Usage = ImageUsageFlags.TransferDstBit | ImageUsageFlags.SampledBit,
                SharingMode = SharingMode.Exclusive,
                Samples = SampleCountFlags.Count1Bit
            };

            Result result = _vk.CreateImage(_device, ref imageInfo, null, out texture.Image);
            if (result != Result.Success)
                throw new Exception($"Failed to create texture image: {result}");

            // Device-local memory is bound here because the copy below needs the image to have
            // backing memory before it can write to it.
            texture.Allocation = ImageAllocator.AllocateAndBindImage(
                texture.Image,
                MemoryPropertyFlags.DeviceLocalBit,
                MemoryPropertyFlags.None,
                false);

            // Host-visible staging buffer for the upload
            CreateBuffer(
                imageSize,
                BufferUsageFlags.TransferSrcBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit,
                out var stagingBuffer,
                out var stagingAllocation);

            // The finally block destroys the staging buffer and frees its memory whether the
            // upload succeeds or throws.
            try
            {
                void* mapped;
                // A persistently mapped allocation already exposes a host pointer; otherwise only
                // this range is mapped here and unmapped after the copy. Because the memory is
                // host-coherent, no explicit flush is needed before the GPU reads it.
                if (stagingAllocation.IsMapped)
                    mapped = stagingAllocation.MappedPointer;
                else
                    _vk.MapMemory(_device, stagingAllocation.Memory, stagingAllocation.Offset, imageSize, MemoryMapFlags.None, &mapped);

                fixed (byte* source = data)
                {
                    // Copies the whole managed array; the pinned pointer is valid only inside the
                    // fixed block.
                    System.Buffer.MemoryCopy(source, mapped, (long)imageSize, (long)imageSize);
                }

                if (!stagingAllocation.IsMapped)
                    _vk.UnmapMemory(_device, stagingAllocation.Memory);

                // Destroying the staging buffer in the finally block straight after this call
                // relies on the GPU copy having finished when CopyBufferToImage returns.
                CopyBufferToImage(stagingBuffer, texture.Image, (uint)width, (uint)height);
                // Later code that reads CurrentLayout treats this as the image's layout, so it
                // must match the layout the copy leaves behind.
                texture.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            }
            finally
            {
                // Each buffer destruction is counted just before the Vulkan call, as elsewhere in
                // this class.
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, stagingBuffer, null);
                FreeBufferAllocation(stagingAllocation);
            }

            // The view is created after the staging buffer is gone, because it needs only the
            // image itself.
            texture.View = CreateImageView(texture.Image, Format.B8G8R8A8Unorm, ImageAspectFlags.ColorBit);
            return texture;
        }

        internal void DeleteTexture(VulkanTextureInfo texture)
        {
            // Deletion is queued rather than done at once, so frames still in flight can keep
            // sampling the texture until ProcessDeferredFrees releases it.
            DeferDeleteTexture(texture);
        }

        public void BindTexture(uint textureId, int textureUnit)
        {
        }

        public unsafe void Dispose()
        {
            // A second call finds _disposed set, or finds _vk cleared by
            // DestroyPresentationInstance, and returns without touching anything.
            if (_disposed || _vk == null)
                return;

            // Without a logical device, only the instance-level objects and the texture image
            // table exist to release.
            if (_device.Handle == 0)
            {
                DestroyPresentationInstance();
                TextureImages.Dispose();
                _disposed = true;
                GC.SuppressFinalize(this);
                return;
            }

            // Background workers are stopped and the device drained before anything is destroyed,
            // because Vulkan does not allow destroying an object that submitted work may still
            // use.
            StopViewportEffectsWorkers();
            VulkanFrameCallCounters.NoteDeviceWaitIdle();
            WaitDeviceIdleSynchronized();
            // Recorded command buffers are reset only on a live device; after device loss, handles
            // are destroyed without issuing further commands.
            if (!IsDeviceLost)
                ResetRecordedGraphicsCommands("reset graphics commands before device teardown");

            DisposeViewportEffectsResources();
            ReleaseFrameCapture();
            VulkanMaterialTextureDescriptor.DisposeAll();
            // A forced deferred-free pass follows each group that can queue frees (descriptors,
            // pipelines, shared resources, texture maps). This way nothing queued is left over
            // once the allocators are disposed.
            ProcessDeferredFrees(forceAll: true);

            _ssaoManager?.Dispose();
            _ssaoManager = null;

            // For each text image the view goes before the image and the buffer before its memory.
            // Every handle is checked, so partly created entries are handled too, and cleared
            // allocations prevent a second free.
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

            // Pipelines are destroyed first, then the mesh descriptor sets are invalidated, then
            // the shared resources; a forced free after each step drains what that step queued.
            VulkanPipelineMaster.DisposeOfAllPipelines();
            VulkanPipelineMaster.InvalidateActiveMeshDescriptorSets();
            ProcessDeferredFrees(forceAll: true);
            VulkanPipelineMaster.DeleteSharedVulkanResources();
            ProcessDeferredFrees(forceAll: true);

            // The sampler cache and texture resources are released before the last forced free,
            // which drains anything they queue.
            _materialSamplerCache?.Dispose();
            _materialSamplerCache = null;
            VulkanTextureMapResource.DisposeAll();
            TextureImages.Dispose();
            ProcessDeferredFrees(forceAll: true);

            // The picking objects use the device and its allocators, so they must be released
            // before either is destroyed.
            CleanupPickingResources();

            // These are destroyed only after the idle wait above, so no queued work can still
            // signal or wait on them.
            _vk.DestroySemaphore(_device, _imageAvailableSemaphore, null);
            DestroyRenderFinishedSemaphores();
            _vk.DestroyFence(_device, _inFlightFence, null);
            // The one-shot fence and the transfer pool are optional and destroyed only when they
            // exist; the pool handle is cleared so it cannot be destroyed twice.
            if (_oneShotFence.Handle != 0)
                _vk.DestroyFence(_device, _oneShotFence, null);

            if (_transferCommandPool.Handle != 0)
            {
                _vk.DestroyCommandPool(_device, _transferCommandPool, null);
                _transferCommandPool = default;
            }
            _vk.DestroyCommandPool(_device, _commandPool, null);

            // Framebuffers reference the render pass and the attachment views, so they are
            // destroyed before any of those.
            foreach (Framebuffer framebuffer in _framebuffers)
                _vk.DestroyFramebuffer(_device, framebuffer, null);

            _vk.DestroyImageView(_device, _depthImageView, null);
            _vk.DestroyImage(_device, _depthImage, null);
            FreeImageAllocation(_depthImageAllocation);

            // The multisample colour target is checked handle by handle, because it may never have
            // been created.
            if (_colorImageView.Handle != 0)
                _vk.DestroyImageView(_device, _colorImageView, null);
            if (_colorImage.Handle != 0)
                _vk.DestroyImage(_device, _colorImage, null);
            if (_colorImageAllocation.IsValid)
                FreeImageAllocation(_colorImageAllocation);

            _vk.DestroyRenderPass(_device, _renderPass, null);

            // Swapchain image views go before the swapchain that owns their images.
            foreach (ImageView imageView in _swapchainImageViews)
                _vk.DestroyImageView(_device, imageView, null);

            _khrSwapchain?.DestroySwapchain(_device, _swapchain, null);

            // Both allocators are disposed before DestroyDevice, because their device memory must
            // be freed while the device still exists.
            BufferAllocator?.Dispose();
            BufferAllocator = null;
            ImageAllocator?.Dispose();
            ImageAllocator = null;

            // Clearing the handle makes the device checks elsewhere, such as in
            // TryBeginPickingFrame, see the backend as having no device.
            _vk.DestroyDevice(_device, null);
            _device = default;

            // Instance-level teardown comes last, because the device and the surface were created
            // from the instance.
            DestroyPresentationInstance();
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        private unsafe void DestroyPresentationInstance()
        {
            // The surface belongs to the instance and must be destroyed before DestroyInstance.
            if (_surface.Handle != 0)
            {
                _khrSurface?.DestroySurface(_instance, _surface, null);
                _surface = default;
            }

            if (_instance.Handle != 0)
            {
                // The debug messenger is removed while the instance it was created from is still
                // valid.
                DestroyDebug(_instance, _device);
                _vk.DestroyInstance(_instance, null);
                _instance = default;
            }

            _khrSurface?.Dispose();
            _khrSurface = null;
            // Disposing and clearing _vk is what makes the early-return guard in Dispose stop
            // repeat calls.
            _vk?.Dispose();
            _vk = null;
        }
        
        /// <summary>
        /// Ensures that picking resources (render pass, images, framebuffer) are initialized.
        /// Call this before entering picking mode or ensure it's called in constructor.
        /// </summary>
        public void EnsurePickingResourcesInitialized()
        {
            // Once the flag is set, later calls do nothing, so the images and framebuffer keep the
            // extent they were created with until the flag is cleared.
            if (_pickingResourcesInitialized || _vk == null)
                return;
            
            // The render pass does not depend on the extent, so an existing one is reused and only
            // the images and framebuffer are built.
            if (_pickingRenderPass.Handle == 0)
                CreatePickingRenderPass();
            
            // Images must exist before the framebuffer, which takes their views.
            CreatePickingImages();
            CreatePickingFramebuffer();
            
            _pickingResourcesInitialized = true;
        }
        

        /// <summary>
        /// Ensures that the pre-allocated staging buffers are large enough to hold the requested number of ids.
        /// Reallocates the buffers only when the requested capacity exceeds the current backing storage.
        /// </summary>
        /// <param name="requiredBytes">Number of bytes required for one staging buffer.</param>
        private unsafe void EnsurePickingStagingCapacity(ulong requiredBytes)
        {
            // Capacity only grows. For example, 16-byte buffers serve a request for 4 bytes and
            // the method returns here, while a request for 64 destroys both buffers and creates
            // two 64-byte ones.
            if (_pickingFaceIdStagingBuffer.Handle != 0 &&
                _pickingObjectIdStagingBuffer.Handle != 0 &&
                _pickingStagingCapacityBytes >= requiredBytes)
            {
                return;
            }

            // Old buffers are destroyed at once, so no submitted copy may still target them when
            // capacity grows.
            if (_pickingFaceIdStagingBuffer.Handle != 0)
            {
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, _pickingFaceIdStagingBuffer, null);
                FreeBufferAllocation(_pickingFaceIdStagingAllocation);
                _pickingFaceIdStagingBuffer = default;
                _pickingFaceIdStagingAllocation = default;
            }

            if (_pickingObjectIdStagingBuffer.Handle != 0)
            {
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, _pickingObjectIdStagingBuffer, null);
                FreeBufferAllocation(_pickingObjectIdStagingAllocation);
                _pickingObjectIdStagingBuffer = default;
                _pickingObjectIdStagingAllocation = default;
            }

            // Each id image gets its own host-visible, coherent buffer that can receive transfer
            // copies; both buffers share one capacity value.
            CreateBuffer(
                requiredBytes,
                BufferUsageFlags.TransferDstBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit,
                out _pickingFaceIdStagingBuffer,
                out _pickingFaceIdStagingAllocation);

            CreateBuffer(
                requiredBytes,
                BufferUsageFlags.TransferDstBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit,
                out _pickingObjectIdStagingBuffer,
                out _pickingObjectIdStagingAllocation);

            // The capacity is recorded only after both creations succeed, so a failure leaves the
            // stored capacity unchanged.
            _pickingStagingCapacityBytes = requiredBytes;
        }

        /// <summary>
        /// Creates the Vulkan render pass used exclusively for object/face picking rendering.
        /// Three attachments: R32_UINT color (FaceId), R32_UINT color (ObjectId), depth in the backend's depth format.
        /// Color attachments are cleared to 0 (sentinel = background/no hit).
        /// </summary>
        private unsafe void CreatePickingRenderPass()
        {
            // Attachment 0: FaceId (R32_UINT)
            var faceIdAttachment = new AttachmentDescription
            {
                Format = Format.R32Uint,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Clear,   // clear to 0 = sentinel
                StoreOp = AttachmentStoreOp.Store,   // must survive to transfer stage
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.Undefined,
                FinalLayout = ImageLayout.TransferSrcOptimal
            };

            // Attachment 1: ObjectId (R32_UINT)
            var objectIdAttachment = new AttachmentDescription
            {
                Format = Format.R32Uint,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Clear,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.Undefined,
                FinalLayout = ImageLayout.TransferSrcOptimal
            };

            // Attachment 2: Depth
            var depthAttachment = new AttachmentDescription
            {
                Format = _depthFormat,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Clear,
                StoreOp = AttachmentStoreOp.DontCare, // depth not needed after picking
                StencilLoadOp = AttachmentLoadOp.Clear,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.Undefined,
                FinalLayout = ImageLayout.DepthStencilAttachmentOptimal
            };

            // Color attachment references
            var colorRefs = stackalloc AttachmentReference[2];
            // Attachment indices point into the attachments array below and must match the view
            // order in CreatePickingFramebuffer: 0 is face id, 1 is object id, 2 is depth.
            colorRefs[0] = new AttachmentReference
            {
                Attachment = 0,
                Layout = ImageLayout.ColorAttachmentOptimal
            };
            colorRefs[1] = new AttachmentReference
            {
                Attachment = 1,
                Layout = ImageLayout.ColorAttachmentOptimal
            };

            var depthRef = new AttachmentReference
            {
                Attachment = 2,
                Layout = ImageLayout.DepthStencilAttachmentOptimal
            };

            // A single graphics subpass writes both id targets together, so fragment output
            // location 0 carries face ids and location 1 carries object ids.
            var subpass = new SubpassDescription
            {
                PipelineBindPoint = PipelineBindPoint.Graphics,
                ColorAttachmentCount = 2,
                PColorAttachments = colorRefs,
                PDepthStencilAttachment = &depthRef
            };

            var attachments = stackalloc AttachmentDescription[3];
            attachments[0] = faceIdAttachment;
            attachments[1] = objectIdAttachment;
            attachments[2] = depthAttachment;

            // The second dependency works with the TransferSrcOptimal final layouts so the colour
            // writes are visible to a transfer read of the id images once the pass ends.
            var dependencies = stackalloc SubpassDependency[2];

            // External → subpass 0: wait for outside writes
            dependencies[0] = new SubpassDependency
            {
                SrcSubpass = Vk.SubpassExternal,
                DstSubpass = 0,
                SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.EarlyFragmentTestsBit,
                SrcAccessMask = 0,
                DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.EarlyFragmentTestsBit,
                DstAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.DepthStencilAttachmentWriteBit
            };

            // Subpass 0 → external: make color writes visible for the transfer copy
            dependencies[1] = new SubpassDependency
            {
                SrcSubpass = 0,
                DstSubpass = Vk.SubpassExternal,
                SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit,
                SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
                DstStageMask = PipelineStageFlags.TransferBit,
                DstAccessMask = AccessFlags.TransferReadBit
            };

            var renderPassInfo = new RenderPassCreateInfo
            {
                SType = StructureType.RenderPassCreateInfo,
                AttachmentCount = 3,
                PAttachments = attachments,
                SubpassCount = 1,
                PSubpasses = &subpass,
                DependencyCount = 2,
                PDependencies = dependencies
            };

            // On failure the initialized flag is never set, so the next
            // EnsurePickingResourcesInitialized call tries again.
            Result result = _vk.CreateRenderPass(_device, ref renderPassInfo, null, out _pickingRenderPass);
            if (result != Result.Success)
                throw new Exception($"Failed to create picking render pass: {result}");
        }
        
        private void CreatePickingImages()
        {
            // All three images match the swapchain extent, which is also the size of the
            // framebuffer and of the render area used in TryBeginPickingFrame.
            var extent = _swapchainExtent;
            
            // FaceId image (R32_UINT)
            CreateImage(extent.Width, extent.Height, 
                Format.R32Uint, 
                SampleCountFlags.Count1Bit,
                ImageTiling.Optimal,
                ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.TransferSrcBit,
                MemoryPropertyFlags.DeviceLocalBit,
                out _pickingFaceIdImage,
                out _pickingFaceIdAllocation);
            // Transfer-source usage lets each id image be copied out to the staging buffers after
            // the pass.
            _pickingFaceIdView = CreateImageView(_pickingFaceIdImage, Format.R32Uint, ImageAspectFlags.ColorBit);
            
            // ObjectId image (R32_UINT)
            CreateImage(extent.Width, extent.Height,
                Format.R32Uint,
                SampleCountFlags.Count1Bit,
                ImageTiling.Optimal,
                ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.TransferSrcBit,
                MemoryPropertyFlags.DeviceLocalBit,
                out _pickingObjectIdImage,
                out _pickingObjectIdAllocation);
            _pickingObjectIdView = CreateImageView(_pickingObjectIdImage, Format.R32Uint, ImageAspectFlags.ColorBit);
            
            // Depth image for picking
            CreateImage(extent.Width, extent.Height,
                _depthFormat,
                SampleCountFlags.Count1Bit,
                ImageTiling.Optimal,
                ImageUsageFlags.DepthStencilAttachmentBit,
                MemoryPropertyFlags.DeviceLocalBit,
                out _pickingDepthImage,
                out _pickingDepthAllocation);
            _pickingDepthView = CreateImageView(_pickingDepthImage, _depthFormat, ImageAspectFlags.DepthBit | ImageAspectFlags.StencilBit);
        }
        
        private unsafe void CreatePickingFramebuffer()
        {
            // The view order must match the attachment indices in CreatePickingRenderPass.
            var attachments = stackalloc ImageView[3];
            attachments[0] = _pickingFaceIdView;
            attachments[1] = _pickingObjectIdView;
            attachments[2] = _pickingDepthView;
            
            var framebufferInfo = new FramebufferCreateInfo
            {
                SType = StructureType.FramebufferCreateInfo,
                RenderPass = _pickingRenderPass,
                AttachmentCount = 3,
                PAttachments = attachments,
                Width = _swapchainExtent.Width,
                Height = _swapchainExtent.Height,
                Layers = 1
            };
            
            Result result = _vk.CreateFramebuffer(_device, ref framebufferInfo, null, out _pickingFramebuffer);
            if (result != Result.Success)
                throw new Exception($"Failed to create picking framebuffer: {result}");
        }

        internal unsafe bool TryBeginPickingFrame(
            out CommandBuffer pickingCommandBuffer,
            out GpuWorkLease pickingLease)
        {
            pickingCommandBuffer = default;
            pickingLease = null;
            // Every early false return up to here happens before a lease is taken, so there is
            // nothing to release.
            if (_disposed || IsDeviceLost || _vk == null || _device.Handle == 0)
                return false;
            // A requested raster frame takes priority over picking; the caller just gets false.
            if (Volatile.Read(ref _rasterFrameRequested) != 0)
                return false;
            if (!TryApplyPendingResize())
                return false;

            // From here on, the finally block releases the lease unless it is handed to the caller
            // on success.
            if (!TryAcquireGpuWork(GpuWorkKind.Picking, out GpuWorkLease lease))
                return false;

            bool leaseReturned = false;
            bool commandBufferBegun = false;
            try
            {
                // These are checked again under the lease, because a resize or an Rt submission
                // can arrive between the checks above and acquiring it.
                if (Volatile.Read(ref _pendingResize) != null ||
                    HasPendingRtSubmissions)
                {
                    return false;
                }

                // Wait without a timeout for the in-flight frame to finish.
                Result wait = _vk.WaitForFences(_device, 1, ref _inFlightFence, true, ulong.MaxValue);
                // Device loss is reported as false rather than thrown; any other failure of the
                // wait is an error.
                if (ObserveDeviceResult(wait, "wait before picking") == Result.ErrorDeviceLost)
                    return false;
                if (wait != Result.Success)
                    throw new Exception($"Failed waiting for picking in-flight fence: {wait}");

                // The in-flight frame is complete after the wait, so its recorded commands can be
                // reset before picking is prepared.
                if (!ResetRecordedGraphicsCommands("reset graphics commands before picking preparation"))
                    return false;

                EnsurePickingResourcesInitialized();
                // Guards against a state where the flag says the resources are initialized but a
                // handle is missing.
                if (_pickingRenderPass.Handle == 0 || _pickingFramebuffer.Handle == 0)
                    throw new InvalidOperationException("Picking requires a complete render pass and framebuffer.");

                // Passing forceAll false keeps picking preparation from stalling on deferred
                // frees; _frameSerial advances so deferred frees tied to earlier frames can be
                // told apart from this one.
                ProcessDeferredFrees(forceAll: false);
                _frameSerial++;

                // One primary command buffer from the graphics pool is allocated on the first pick
                // and reused afterwards; the fence wait above means no earlier pick is still
                // executing it.
                if (!haveBuffer)
                {
                    var allocateInfo = new CommandBufferAllocateInfo
                    {
                        SType = StructureType.CommandBufferAllocateInfo,
                        Level = CommandBufferLevel.Primary,
                        CommandPool = _commandPool,
                        CommandBufferCount = 1
                    };

                    CommandBuffer commandBuffer;
                    Result r1 = _vk.AllocateCommandBuffers(_device, ref allocateInfo, &commandBuffer);
                    ObserveDeviceResult(r1, "allocate picking command buffer");
                    if (r1 != Result.Success)
                        throw new Exception($"Failed to allocate picking command buffer: {r1}");

                    PickingReusableCommandBuffer = commandBuffer;
                    haveBuffer = true;
                    pickingCommandBuffer = commandBuffer;
                } else {
                    pickingCommandBuffer = PickingReusableCommandBuffer;
                }

                CommandBufferBeginInfo beginInfo = new CommandBufferBeginInfo
                {
                    SType = StructureType.CommandBufferBeginInfo,
                    Flags = CommandBufferUsageFlags.OneTimeSubmitBit
                };
                // It is begun with the one-time-submit flag because it is recorded again for every
                // pick.
                Result r2 = _vk.BeginCommandBuffer(pickingCommandBuffer, ref beginInfo);
                ObserveDeviceResult(r2, "begin picking command");
                if (r2 != Result.Success)
                    throw new Exception($"Failed to begin picking command buffer: {r2}");
                // From here, an exception must reset the buffer, which the catch block does.
                commandBufferBegun = true;

                // Colours clear to 0, the no-hit value, so background pixels read back as face 0
                // and object 0; depth and stencil both clear to 0.
                ClearValue* clearValues = stackalloc ClearValue[3];
                clearValues[0] = new ClearValue
                {
                    Color = new ClearColorValue(0f, 0f, 0f, 0f)
                };
                clearValues[1] = new ClearValue
                {
                    Color = new ClearColorValue(0f, 0f, 0f, 0f)
                };
                clearValues[2] = new ClearValue
                {
                    DepthStencil = new ClearDepthStencilValue(0f, 0)
                };

                RenderPassBeginInfo renderPassInfo = new RenderPassBeginInfo
                {
                    SType = StructureType.RenderPassBeginInfo,
                    RenderPass = _pickingRenderPass,
                    Framebuffer = _pickingFramebuffer,
                    RenderArea = new Rect2D
                    {
                        Offset = new Offset2D(0, 0),
                        Extent = _swapchainExtent
                    },
                    ClearValueCount = 3,
                    PClearValues = clearValues
                };
                // With inline contents, the caller records its draws directly into this buffer
                // between this call and EndPickingFrame.
                _vk.CmdBeginRenderPass(pickingCommandBuffer, ref renderPassInfo, SubpassContents.Inline);

                Viewport viewport = new Viewport
                {
                    X = 0.0f,
                    Y = 0.0f,
                    Width = _swapchainExtent.Width,
                    Height = _swapchainExtent.Height,
                    MinDepth = 0.0f,
                    MaxDepth = 1.0f
                };
                Rect2D scissor = new Rect2D
                {
                    Offset = new Offset2D(0, 0),
                    Extent = _swapchainExtent
                };
                // Viewport and scissor are set as dynamic state covering the full extent, so
                // pipelines drawn in this pass must have those dynamic states enabled.
                _vk.CmdSetViewport(pickingCommandBuffer, 0, 1, ref viewport);
                _vk.CmdSetScissor(pickingCommandBuffer, 0, 1, ref scissor);

                // Ownership of the lease passes to the caller, who must end or abort the frame and
                // then call ReleasePickingFrame.
                pickingLease = lease;
                leaseReturned = true;
                return true;
            }
            catch
            {
                // commandBufferBegun prevents resetting a buffer that was never begun; on a lost
                // device no reset is attempted.
                if (commandBufferBegun && !IsDeviceLost)
                    _vk.ResetCommandBuffer(pickingCommandBuffer, CommandBufferResetFlags.None);
                // Device loss during preparation becomes a plain false; every other exception is
                // rethrown after cleanup.
                if (IsDeviceLost)
                {
                    pickingCommandBuffer = default;
                    return false;
                }
                throw;
            }
            finally
            {
                // This runs on every exit path except the successful one, including the early
                // returns inside the try.
                if (!leaseReturned)
                    ReleaseGpuWork(lease);
            }
        }

        internal unsafe void EndPickingFrame(
            CommandBuffer pickingCommandBuffer,
            GpuWorkLease pickingLease)
        {
            // Rejects a lease that is not the currently active picking work before any command is
            // ended or submitted.
            if (pickingLease.Kind != GpuWorkKind.Picking ||
                !ReferenceEquals(Volatile.Read(ref _activeGpuWork), pickingLease))
            {
                throw new InvalidOperationException("The picking GPU-work lease is not active.");
            }

            // resetInFlight marks the window where the in-flight fence is unsignaled but nothing
            // has been submitted to signal it. submitted marks that the command buffer now belongs
            // to the queue.
            bool resetInFlight = false;
            bool submitted = false;
            try
            {
                // After device loss the buffer is neither ended nor submitted, and the finally
                // blocks skip their work as well.
                if (IsDeviceLost)
                    return;

                _vk.CmdEndRenderPass(pickingCommandBuffer);
                Result end = _vk.EndCommandBuffer(pickingCommandBuffer);
                ObserveDeviceResult(end, "end picking command");
                if (end != Result.Success)
                    throw new Exception($"Failed to EndCommandBuffer: {end}");

                CommandBuffer commandBuffer = pickingCommandBuffer;
                SubmitInfo submitInfo = new SubmitInfo
                {
                    SType = StructureType.SubmitInfo,
                    CommandBufferCount = 1,
                    PCommandBuffers = &commandBuffer
                };

                // The fence must be unsignaled before it goes into the submit, so that the wait
                // below observes this pick finishing.
                ResetInFlightFenceForSubmit();
                resetInFlight = true;

                end = SubmitGraphicsQueue(in submitInfo, _inFlightFence);
                VulkanOverlayDiagnostics.Submission(
                    "PICKING_SUBMIT",
                    pickingCommandBuffer,
                    0,
                    end);
                // A lost device is not an error here; the method just returns, and the caller
                // still has to release the lease.
                if (end == Result.ErrorDeviceLost)
                    return;
                if (end != Result.Success)
                    throw new Exception($"Failed to submit picking command buffer: {end}");
                submitted = true;
                // Once submitted, the queue will signal the fence, so it no longer needs
                // restoring.
                resetInFlight = false;

                // Wait without a timeout for the picking pass to complete.
                end = _vk.WaitForFences(_device, 1, ref _inFlightFence, true, ulong.MaxValue);
                // Waiting here means the id images are fully written when this method returns,
                // ready for readback.
                if (ObserveDeviceResult(end, "wait for picking completion") == Result.ErrorDeviceLost)
                    return;
                // For other wait failures, the device is drained before throwing, so the exception
                // does not leave the picking work running; device loss during that drain still
                // returns quietly.
                if (end != Result.Success)
                {
                    Result idle = WaitDeviceIdleSynchronized();
                    if (idle == Result.ErrorDeviceLost)
                        return;
                    if (idle != Result.Success)
                        throw new Exception($"Failed waiting for picking fence ({end}) and device idle ({idle}).");
                    throw new Exception($"Failed waiting for picking fence: {end}");
                }
            }
            catch (Exception) when (IsDeviceLost)
            {
                // Any exception raised while the device is lost is swallowed, matching the quiet
                // returns above.
                return;
            }
            finally
            {
                try
                {
                    // If the fence was reset but the submit did not happen, the fence is put back
                    // to signaled. Otherwise the next wait on _inFlightFence, which has no
                    // timeout, would block forever.
                    if (resetInFlight && !IsDeviceLost)
                        RestoreSignaledInFlightFence();
                }
                finally
                {
                    // An unsubmitted buffer is reset so the next TryBeginPickingFrame can record
                    // into it again.
                    if (!submitted && !IsDeviceLost)
                        _vk.ResetCommandBuffer(pickingCommandBuffer, CommandBufferResetFlags.None);
                }
            }
        }

        internal void AbortPickingFrame(
            CommandBuffer pickingCommandBuffer,
            GpuWorkLease pickingLease)
        {
            // This is checked before the lease, so aborting after device loss never throws.
            if (IsDeviceLost)
                return;
            if (pickingLease.Kind != GpuWorkKind.Picking ||
                !ReferenceEquals(Volatile.Read(ref _activeGpuWork), pickingLease))
            {
                throw new InvalidOperationException("The picking GPU-work lease is not active.");
            }

            // Discards whatever the caller recorded; the lease is still held and must be returned
            // through ReleasePickingFrame.
            Result reset = _vk.ResetCommandBuffer(pickingCommandBuffer, CommandBufferResetFlags.None);
            if (reset != Result.Success)
                throw new Exception($"Failed to abort picking command buffer: {reset}");
        }

        internal void ReleasePickingFrame(GpuWorkLease pickingLease)
        {
            // Unlike EndPickingFrame and AbortPickingFrame, this checks only the lease kind before
            // returning the lease.
            if (pickingLease.Kind != GpuWorkKind.Picking)
                throw new ArgumentException("The lease does not own a picking frame.", nameof(pickingLease));

            ReleaseGpuWork(pickingLease);
        }

        /// <summary>
        /// Reads picking data (Face ID and Object ID) at specified screen coordinates.
        /// Must be called after picking rendering is complete.
        /// </summary>
        /// <param name="x">Screen X coordinate (0 to width-1)</param>
        /// <param name="y">Screen Y coordinate (0 to height-1)</param>
        /// <returns>Tuple containing (FaceId, ObjectId).</returns>
        public (uint faceId, uint objectId) ReadPickingData(int x, int y)
        {
            // Delegates to the area read with a size of 1, so a single-pixel query uses the same
            // readback path; a 0 in either id is the cleared background value.
            return ReadPickingDataArea(x, y, 1);
        }
    }
}
