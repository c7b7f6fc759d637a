/*
 * Copies the presented swapchain image into host-visible memory and returns it as opaque BGRA
 * bytes, records the first Vulkan device loss, exposes the ray-tracing extension objects, and
 * tracks the fences of idle ray-tracing submissions. It also manages per-viewport effects state:
 * it decides when raster SSAO pauses for interaction, retires displayed results, supplies zeroed
 * fallback buffers, computes a completion fade and asks for deferred repaints. A capture needs
 * RecordFrameCapture to be recorded into the frame's command buffer before CompleteFrameCapture
 * waits on the in-flight fence and reads the mapped memory. Effects state lives in
 * _viewportEffects, keyed by a viewport object, and _currentEffects points at the entry configured
 * last. Each entry's fields are guarded by its own Sync lock, which is taken inside the dictionary
 * lock.
 */
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using System.Diagnostics;
using Teltazo.Imaging;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace Teltazo.OpenGL
{
    public partial class VulkanBackend
    {
        /// <summary>
        /// Records three steps into the frame's command buffer. First, a barrier moves the current
        /// swapchain image from present layout to transfer-source layout. Next, the whole image is
        /// copied into the capture buffer. Last, a barrier makes the copy visible to host reads and
        /// returns the image to present layout. Nothing is recorded unless a capture was requested.
        /// The image is picked by _currentFrame, so that index has to name the swapchain image this
        /// command buffer renders to.
        /// </summary>
        private unsafe void RecordFrameCapture(CommandBuffer command)
        {
            if (!_frameCaptureRequested)
            {
                return;
            }
            // Only 8-bit formats with four channels are accepted, because the buffer size and the
            // readback loop both assume exactly 4 bytes per pixel.
            if (!_frameCaptureSupported || _swapchainImageFormat is not (Format.B8G8R8A8Unorm or Format.B8G8R8A8Srgb or Format.R8G8B8A8Unorm or Format.R8G8B8A8Srgb))
            {
                throw new NotSupportedException("Viewport capture requires an 8-bit RGBA or BGRA surface.");
            }

            // For example, 1920x1080 gives 8,294,400 bytes. Checked arithmetic throws on ulong
            // overflow, and the int.MaxValue cap keeps the size usable as a managed array length
            // in CompleteFrameCapture.
            ulong captureBytes = checked((ulong)_swapchainExtent.Width * _swapchainExtent.Height * 4UL);
            if (captureBytes == 0 || captureBytes > int.MaxValue)
            {
                throw new InvalidOperationException("Invalid capture size.");
            }
            // The buffer is reused between captures while the size stays the same. A resize
            // releases it and allocates host-visible, coherent memory, so the CPU can read it
            // after the fence without an explicit flush or invalidate.
            if (_frameCaptureBytes != captureBytes)
            {
                ReleaseFrameCapture();
                CreateBuffer(
                    captureBytes,
                    BufferUsageFlags.TransferDstBit,
                    MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit,
                    out _frameCaptureBuffer,
                    out _frameCaptureAllocation);
                _frameCaptureBytes = captureBytes;
            }

            ImageSubresourceRange range = new(ImageAspectFlags.ColorBit, 0, 1, 0, 1);
            // The source access is color-attachment writes, and the stage pair is color-attachment
            // output to transfer, so the copy waits until rendering has finished writing the
            // image.
            var toCopy = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                SrcAccessMask = AccessFlags.ColorAttachmentWriteBit,
                DstAccessMask = AccessFlags.TransferReadBit,
                OldLayout = ImageLayout.PresentSrcKhr,
                NewLayout = ImageLayout.TransferSrcOptimal,
                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                Image = _swapchainImages[(int)_currentFrame],
                SubresourceRange = range
            };
            _vk.CmdPipelineBarrier(
                command,
                PipelineStageFlags.ColorAttachmentOutputBit,
                PipelineStageFlags.TransferBit,
                0,
                0,
                null,
                0,
                null,
                1,
                &toCopy);

            // Zero row length and image height in the copy region mean tightly packed rows, so
            // each row is width*4 bytes and the whole copy fills exactly captureBytes.
            BufferImageCopy copy = new()
            {
                ImageSubresource = new ImageSubresourceLayers(ImageAspectFlags.ColorBit, 0, 0, 1),
                ImageExtent = new Extent3D(_swapchainExtent.Width, _swapchainExtent.Height, 1)
            };
            _vk.CmdCopyImageToBuffer(
                command,
                _swapchainImages[(int)_currentFrame],
                ImageLayout.TransferSrcOptimal,
                _frameCaptureBuffer,
                1,
                &copy);

            // Transfer writes are made available to host reads. Together with the Host stage in
            // the second barrier, this lets the CPU read the bytes once the fence has signaled.
            BufferMemoryBarrier bufferBarrier = new()
            {
                SType = StructureType.BufferMemoryBarrier,
                SrcAccessMask = AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.HostReadBit,
                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                Buffer = _frameCaptureBuffer,
                Size = captureBytes
            };
            // The same image barrier is reused in reverse to put the image back into PresentSrc,
            // the layout presentation expects. A zero destination access mask together with the
            // BottomOfPipe stage only orders the transition and gives no later access.
            toCopy.SrcAccessMask = AccessFlags.TransferReadBit;
            toCopy.DstAccessMask = 0;
            toCopy.OldLayout = ImageLayout.TransferSrcOptimal;
            toCopy.NewLayout = ImageLayout.PresentSrcKhr;
            _vk.CmdPipelineBarrier(
                command,
                PipelineStageFlags.TransferBit,
                PipelineStageFlags.BottomOfPipeBit | PipelineStageFlags.HostBit,
                0,
                0,
                null,
                1,
                &bufferBarrier,
                1,
                &toCopy);
        }

        /// <summary>
        /// Blocks on the in-flight fence with no timeout, so it has to run after the command buffer
        /// recorded by RecordFrameCapture has been submitted with that fence. If the device is
        /// lost, the loss is recorded and CheckDeviceResult handles it before any memory is read.
        /// The mapped bytes are then copied into a new array, which replaces _capturedFrame.
        /// </summary>
        private unsafe void CompleteFrameCapture()
        {
            if (!_frameCaptureRequested)
            {
                return;
            }
            CheckDeviceResult(
                _vk.WaitForFences(_device, 1, _inFlightFence, true, ulong.MaxValue),
                "capture viewport frame");
            if (!_frameCaptureAllocation.IsMapped)
            {
                throw new InvalidOperationException("Capture buffer is not mapped.");
            }

            byte[] pixels = new byte[checked((int)_frameCaptureBytes)];
            System.Runtime.InteropServices.Marshal.Copy(
                (nint)_frameCaptureAllocation.MappedPointer,
                pixels,
                0,
                pixels.Length);
            // The result is always BGRA. For RGBA surfaces, bytes 0 and 2 of each pixel are
            // swapped, so R=10, G=20, B=30, A=0 becomes 30, 20, 10, 255. Alpha is forced to 255
            // for every pixel, which makes the capture opaque whatever the surface alpha held.
            bool swapRedAndBlue = _swapchainImageFormat is Format.R8G8B8A8Unorm or Format.R8G8B8A8Srgb;
            for (int index = 0; index < pixels.Length; index += 4)
            {
                if (swapRedAndBlue)
                {
                    (pixels[index], pixels[index + 2]) = (pixels[index + 2], pixels[index]);
                }
                pixels[index + 3] = byte.MaxValue;
            }
            _capturedFrame = pixels;
        }

        /// <summary>
        /// Each handle is released only when it is set, and all three fields are reset afterwards,
        /// so a second call does nothing. The zero byte count makes the next RecordFrameCapture
        /// allocate again.
        /// </summary>
        private unsafe void ReleaseFrameCapture()
        {
            if (_frameCaptureBuffer.Handle != 0)
            {
                _vk.DestroyBuffer(_device, _frameCaptureBuffer, null);
            }
            if (_frameCaptureAllocation.IsValid)
            {
                FreeBufferAllocation(_frameCaptureAllocation);
            }
            _frameCaptureBuffer = default;
            _frameCaptureAllocation = default;
            _frameCaptureBytes = 0;
        }

        /// <summary>
        /// The device-lost message also serves as the flag: null means no loss has been seen.
        /// Volatile reads let any thread see a message stored by ObserveDeviceResult.
        /// </summary>
        public bool IsDeviceLost => Volatile.Read(ref _deviceLostStatus) != null;

        internal string DeviceLostStatus => Volatile.Read(ref _deviceLostStatus) ?? string.Empty;

        /// <summary>
        /// Returns every result unchanged, and only ErrorDeviceLost has a side effect. The
        /// compare-exchange succeeds only while the status is still null, so the first operation to
        /// see the loss sets the message and writes the trace entry; later losses change nothing.
        /// </summary>
        internal Result ObserveDeviceResult(Result result, string operation)
        {
            if (result == Result.ErrorDeviceLost)
            {
                string message = "Vulkan device lost while attempting to " + operation +
                    ". Rendering and picking are stopped. Save your work and restart the application.";
                if (Interlocked.CompareExchange(ref _deviceLostStatus, message, null) == null)
                {
                    Trace.TraceError(message);
                }
            }
            return result;
        }

        /// <summary>
        /// The loss is recorded before VulkanRtBuffer.Check sees the result, so IsDeviceLost is
        /// already true by the time Check runs.
        /// </summary>
        internal void CheckDeviceResult(Result result, string operation) =>
            VulkanRtBuffer.Check(ObserveDeviceResult(result, operation), operation);

        /// <summary>
        /// Throws instead of returning null, so callers that need the extension fail with a
        /// descriptive message when hardware ray tracing was not set up.
        /// </summary>
        internal KhrAccelerationStructure RtAccelerationStructures =>
            _khrAccelerationStructure ?? throw new InvalidOperationException("Hardware ray tracing is unavailable.");

        internal KhrRayTracingPipeline RtPipelineExtension =>
            _khrRayTracingPipeline ?? throw new InvalidOperationException("Hardware ray-tracing pipelines are unavailable.");

        internal PhysicalDeviceRayTracingPipelinePropertiesKHR RtPipelineProperties => _rtPipelineProps;

        internal ShaderModule CreateViewportRtShaderModule(string relativePath) =>
            CreateShaderModule(VulkanPipeline.LoadSpirv(relativePath));

        /// <summary>
        /// Queries the queue families on every read using Vulkan's two-call pattern (first the
        /// count, then the filled array). It returns the timestamp valid-bit count of the family
        /// used for ray tracing, and 0 when that index is out of range. In Vulkan, zero valid bits
        /// means the family does not support timestamps.
        /// </summary>
        internal unsafe uint RtTimestampValidBits
        {
            get
            {
                uint count = 0;
                _vk.GetPhysicalDeviceQueueFamilyProperties(_physicalDevice, &count, null);
                var properties = new QueueFamilyProperties[count];
                fixed (QueueFamilyProperties* pFamilies = properties)
                {
                    _vk.GetPhysicalDeviceQueueFamilyProperties(_physicalDevice, &count, pFamilies);
                }
                return _rtGraphicsQueueFamilyIndex < properties.Length
                    ? properties[_rtGraphicsQueueFamilyIndex].TimestampValidBits
                    : 0;
            }
        }

        /// <summary>
        /// Runs the callback only when the backend can take ray-tracing work. The backend must not
        /// be disposed or device-lost, ray tracing must be supported, no raster frame may be
        /// requested, a hardware ray-tracing work lease must be obtained, and the raster in-flight
        /// fence must already be signaled or not exist. Otherwise it returns false without running
        /// anything, so the caller can retry later. The lease is released even if the callback
        /// throws.
        /// </summary>
        internal bool TryRunRtSubmission(Action recordAndSubmit)
        {
            ArgumentNullException.ThrowIfNull(recordAndSubmit);
            if (_disposed || IsDeviceLost || !_rayTracingSupported || Volatile.Read(ref _rasterFrameRequested) != 0 ||
                !TryAcquireGpuWork(GpuWorkKind.HardwareRayTracing, out GpuWorkLease lease))
            {
                return false;
            }
            try
            {
                // Another thread can record a device loss between the first check and getting the
                // lease, so the flag is checked again while the lease is held.
                if (IsDeviceLost)
                {
                    return false;
                }
                // A zero fence handle means no raster frame has been submitted yet, so nothing
                // needs to finish first.
                if (_inFlightFence.Handle != 0)
                {
                    Result fenceStatus = _vk.GetFenceStatus(_device, _inFlightFence);
                    if (fenceStatus == Result.NotReady)
                    {
                        return false;
                    }
                    // Success falls through to the callback. Any result other than NotReady and
                    // Success, device loss included, goes through CheckDeviceResult before the
                    // callback could run.
                    CheckDeviceResult(fenceStatus, "query raster completion before idle RT submission");
                }
                recordAndSubmit();
                return true;
            }
            finally
            {
                ReleaseGpuWork(lease);
            }
        }

        /// <summary>
        /// A registered fence counts as pending in HasPendingRtSubmissions until a poll or wait
        /// sees it signaled or sees the device lost, or until it is unregistered.
        /// </summary>
        internal void RegisterRtFence(Fence fence)
        {
            lock (_rtFenceSync) _pendingRtFences.Add(fence);
        }

        /// <summary>
        /// Does not block. After a device loss it reports ErrorDeviceLost without calling Vulkan.
        /// The fence leaves the pending set on success or device loss; NotReady and any other
        /// result keep it registered.
        /// </summary>
        internal Result PollRtFence(Fence fence)
        {
            lock (_rtFenceSync)
            {
                Result result = IsDeviceLost
                    ? Result.ErrorDeviceLost
                    : ObserveDeviceResult(_vk.GetFenceStatus(_device, fence), "poll idle RT completion");
                if (result == Result.Success || result == Result.ErrorDeviceLost)
                    _pendingRtFences.Remove(fence);
                return result;
            }
        }

        /// <summary>
        /// Blocks for up to timeoutNanoseconds, and a timeout keeps the fence pending. The Vulkan
        /// wait runs outside _rtFenceSync, and only the removal takes the lock, so a long wait does
        /// not hold up pollers or registration.
        /// </summary>
        internal Result WaitRtFence(Fence fence, ulong timeoutNanoseconds)
        {
            if (IsDeviceLost)
            {
                return Result.ErrorDeviceLost;
            }
            Result result = ObserveDeviceResult(_vk.WaitForFences(_device, 1, fence, true, timeoutNanoseconds), "wait for idle RT completion");
            if (result == Result.Success || result == Result.ErrorDeviceLost)
            {
                lock (_rtFenceSync) _pendingRtFences.Remove(fence);
            }
            return result;
        }

        internal void UnregisterRtFence(Fence fence)
        {
            lock (_rtFenceSync) _pendingRtFences.Remove(fence);
        }

        /// <summary>
        /// Reports true once the device is lost. Otherwise it polls every registered fence and
        /// removes the signaled ones as a side effect, so the answer reflects only fences still
        /// running. A result other than Success, NotReady or ErrorDeviceLost goes to
        /// CheckDeviceResult.
        /// </summary>
        internal bool HasPendingRtSubmissions
        {
            get
            {
                if (IsDeviceLost)
                {
                    return true;
                }
                lock (_rtFenceSync)
                {
                    if (IsDeviceLost)
                    {
                        return true;
                    }
                    // Iterates over an array copy, so the Remove call inside the loop does not
                    // invalidate the enumeration.
                    foreach (Fence fence in _pendingRtFences.ToArray())
                    {
                        Result result = ObserveDeviceResult(_vk.GetFenceStatus(_device, fence), "query idle RT completion");
                        if (result == Result.ErrorDeviceLost)
                        {
                            return true;
                        }
                        if (result == Result.Success)
                        {
                            _pendingRtFences.Remove(fence);
                        }
                        else if (result != Result.NotReady)
                        {
                            CheckDeviceResult(result, "query idle RT completion");
                        }
                    }
                    // IsDeviceLost is read again because a status query during the loop may have
                    // recorded a loss.
                    return IsDeviceLost || _pendingRtFences.Count != 0;
                }
            }
        }

        /// <summary>
        /// The pool belongs to the ray-tracing queue family and allows each command buffer to be
        /// reset on its own. It is not stored here, so whoever calls this has to destroy it.
        /// </summary>
        internal unsafe CommandPool CreateRtPrivateCommandPool()
        {
            CommandPoolCreateInfo createInfo = new()
            {
                SType = StructureType.CommandPoolCreateInfo,
                QueueFamilyIndex = _rtGraphicsQueueFamilyIndex,
                Flags = CommandPoolCreateFlags.ResetCommandBufferBit
            };
            CommandPool pool = default;
            CheckDeviceResult(
                _vk.CreateCommandPool(_device, &createInfo, null, &pool),
                "create idle ray-tracing command pool");
            return pool;
        }

        /// <summary>
        /// The acceleration-structure properties struct is chained through PNext, so a single
        /// Properties2 query fills it. Math.Max turns a reported alignment of 0 into 1, which keeps
        /// the value usable for rounding offsets up.
        /// </summary>
        internal unsafe ulong RtScratchAlignment()
        {
            PhysicalDeviceAccelerationStructurePropertiesKHR structProps = new()
            {
                SType = StructureType.PhysicalDeviceAccelerationStructurePropertiesKhr
            };
            PhysicalDeviceProperties2 props2 = new()
            {
                SType = StructureType.PhysicalDeviceProperties2,
                PNext = &structProps
            };
            _vk.GetPhysicalDeviceProperties2(_physicalDevice, &props2);
            return Math.Max(1UL, structProps.MinAccelerationStructureScratchOffsetAlignment);
        }

        /// <summary>
        /// The pixels are first copied as BGRA into a managed array, so the texture is built from
        /// that copy and not from the bitmap's own memory.
        /// </summary>
        public VulkanTextureInfo CreateImageFromBitmap(SkiaSharp.SKBitmap bitmap)
        {
            byte[] copiedPixels = ViewportBitmapCodec.CopyBgraPixels(bitmap);
            return CreateTexture(copiedPixels, bitmap.Width, bitmap.Height, true);
        }

        /// <summary>
        /// Animation counts as moving while any hold is open, or until the idle deadline (in
        /// TickCount64 milliseconds) has passed. It never counts as moving while a frame capture is
        /// requested.
        /// </summary>
        internal bool ViewportAnimationMoving => !_frameCaptureRequested &&
            (Volatile.Read(ref _viewportAnimationHolds) > 0 ||
             Environment.TickCount64 < Volatile.Read(ref _viewportAnimationIdleUntil));

        /// <summary>
        /// Each call adds one hold and sets a fresh idle deadline. The returned
        /// ViewportAnimationMovement is tied to this backend.
        /// </summary>
        internal IDisposable BeginViewportAnimationMovement()
        {
            Interlocked.Increment(ref _viewportAnimationHolds);
            NotifyViewportAnimationMovement();
            return new ViewportAnimationMovement(this);
        }

        /// <summary>
        /// Ignored while effects are stopping, after device loss, or during a capture request, so
        /// those states never mark viewports as interacting.
        /// </summary>
        internal void NotifyViewportAnimationMovement()
        {
            if (_viewportEffectsStopping || IsDeviceLost || _frameCaptureRequested)
            {
                return;
            }
            // For example, if TickCount64 reads 10,000, the deadline becomes 10,500, and
            // ViewportAnimationMoving stays true until the clock passes it.
            Volatile.Write(ref _viewportAnimationIdleUntil, Environment.TickCount64 + 500);
            // Locks the dictionary first and then each state's Sync, the same order used elsewhere
            // in this file. Every viewport is marked as interacting and as needing to resume
            // animation.
            lock (_viewportEffects)
            {
                foreach (EffectsState state in _viewportEffects.Values)
                {
                    lock (state.Sync)
                    {
                        state.Interacting = true;
                        state.AnimationResumePending = true;
                        state.Controller.NotifyActivity();
                    }
                }
            }
            // Ground drawing and SSAO are turned off at once, without waiting for the next
            // SetViewportEffectsContext call.
            _drawViewportGround = false;
            SsaoEnabled = false;
        }

        internal bool RasterSsaoPausedForInteraction => _rasterSsaoInteracting;

        public bool ViewportRayTracingAvailable =>
            _rayTracingSupported && !_rayTracingEnabled && !IsDeviceLost;

        /// <summary>
        /// Works out the effective interaction state from the caller's flag, animation movement and
        /// a pending layout, and decides whether raster SSAO runs or pauses. Off the ray-tracing
        /// path it also publishes diagnostics. It then stores the settings in the per-viewport
        /// state, creating the entry on first use and making it current. A later cause overwrites
        /// an earlier one: a pending layout wins over animation, which wins over the caller's
        /// cause. For example, isInteracting=false with a null cause while animation moves gives
        /// isInteracting=true and the cause "animation-movement-or-idle-delay".
        /// </summary>
        internal void SetViewportEffectsContext(object viewportKey, ViewportEffectsOptions options, bool isInteracting, Action requestRepaint,
            string? interactionCause = null)
        {
            ArgumentNullException.ThrowIfNull(viewportKey);
            ArgumentNullException.ThrowIfNull(requestRepaint);
            if (_viewportEffectsStopping || IsDeviceLost)
            {
                return;
            }
            bool animationMoving = ViewportAnimationMoving;
            isInteracting |= animationMoving;
            if (animationMoving)
            {
                interactionCause = "animation-movement-or-idle-delay";
            }
            isInteracting |= _viewportLayoutPending;
            if (_viewportLayoutPending)
            {
                interactionCause = "viewport-layout";
            }
            // A requested frame capture forces the raster path even when ray tracing is available.
            bool rayTracing = ViewportRayTracingAvailable && !_frameCaptureRequested;
            // Raster AO is requested only when tracing is off, and it pauses only when it is
            // requested. For example, with AO on during a camera drag, _rasterSsaoInteracting is
            // true and SsaoEnabled is false. With AO off, SsaoEnabled stays false and no pause
            // cause is kept.
            bool rasterAoRequested = options.TraceAmbientOcclusion && !rayTracing;
            bool previousSsaoPause = _rasterSsaoInteracting;
            string previousSsaoCause = _rasterSsaoInteractionCause;
            // An empty or whitespace cause while interacting is reported as "unspecified", and a
            // state with no interaction is reported as "none".
            string newSsaoCause = isInteracting
                ? string.IsNullOrWhiteSpace(interactionCause) ? "unspecified" : interactionCause!
                : "none";
            _rasterSsaoRequested = rasterAoRequested;
            _rasterSsaoInteracting = rasterAoRequested && isInteracting;
            _rasterSsaoInteractionCause = _rasterSsaoInteracting ? newSsaoCause : "none";
            SsaoEnabled = rasterAoRequested && !_rasterSsaoInteracting;
            SsaoStrength = (float)options.AoStrength;
            _rasterSsaoRadiusModelPercent = options.AoRadiusModelPercent;
            if (!rayTracing)
            {
                bool rasterAoActive = rasterAoRequested && !_rasterSsaoInteracting;
                VulkanOverlayDiagnostics.Status("SSAO_SETTINGS",
                    $"{rasterAoRequested}:{rasterAoActive}:{_rasterSsaoInteracting}:{_rasterSsaoInteractionCause}:" +
                    $"{options.AoStrength:R}:{options.AoRadiusModelPercent:R}",
                    FormattableString.Invariant($"enabled={rasterAoRequested} active={rasterAoActive} pausedForInteraction={_rasterSsaoInteracting} pauseCause={_rasterSsaoInteractionCause} strength={SsaoStrength:R} radiusModelPercent={ViewportEffectsSettings.NormalizeAoRadiusPercent(options.AoRadiusModelPercent):R} radiusBasis=model-diagonal rasterScale=0.1"));
                // The interaction entry is emitted only when the pause flag or its cause has
                // changed since this call began.
                if (previousSsaoPause != _rasterSsaoInteracting ||
                    !string.Equals(previousSsaoCause, _rasterSsaoInteractionCause, StringComparison.Ordinal))
                {
                    VulkanOverlayDiagnostics.Status("SSAO_INTERACTION", $"{_rasterSsaoInteracting}:{_rasterSsaoInteractionCause}",
                        $"pausedForInteraction={_rasterSsaoInteracting} cause={_rasterSsaoInteractionCause}");
                }
            }
            // Off the ray-tracing path, the stored copy has ground shadows, ground reflections,
            // surface shadows and the ambient occlusion mode turned off. The SSAO fields above
            // were already taken from the caller's options.
            ViewportEffectsOptions retainedOptions = rayTracing
                ? options
                : options with
                {
                    GroundShadowsEnabled = false,
                    GroundReflectionsEnabled = false,
                    SurfaceShadowsEnabled = false,
                    AmbientOcclusionMode = ViewportAmbientOcclusionMode.Off
                };
            lock (_viewportEffects)
            {
                if (!_viewportEffects.TryGetValue(viewportKey, out EffectsState? state))
                {
                    state = new EffectsState();
                    _viewportEffects.Add(viewportKey, state);
                }
                // The viewport configured last becomes current. The buffer lookups, shadow
                // controls and deferred repaints all read _currentEffects.
                _currentEffects = state;
                lock (state.Sync)
                {
                    if (state.AnimationPaused != animationMoving)
                    {
                        state.AnimationPaused = animationMoving;
                    }
                    // Animation movement keeps a resume pending, so the state knows to restart its
                    // animation once the movement ends.
                    if (animationMoving)
                    {
                        state.AnimationResumePending = true;
                    }
                    state.Options = retainedOptions;
                    state.RasterAoRequested = rasterAoRequested;
                    state.Interacting = isInteracting;
                    state.Repaint = requestRepaint;
                    if (isInteracting)
                    {
                        state.Controller.NotifyActivity();
                    }
                }
            }
        }

        /// <summary>
        /// The radius is |diagonal| × 0.1 × (normalized percent / 100), with the diagonal clamped
        /// to at least 1e-6. For example, a diagonal of 50 and a normalized percent of 20 give 50 ×
        /// 0.1 × 0.2 = 1.0.
        /// </summary>
        internal static float ResolveRasterSsaoRadius(float sceneDiagonal, double radiusModelPercent) =>
            MathF.Max(MathF.Abs(sceneDiagonal), 1e-6f) * 0.1f *
            (float)(ViewportEffectsSettings.NormalizeAoRadiusPercent(radiusModelPercent) / 100.0);

        /// <summary>
        /// The bias grows with the scene size: a diagonal of 100 gives 100 × 6.25e-6 = 0.000625. An
        /// empty scene falls back to the 1e-6 minimum diagonal.
        /// </summary>
        internal static float ResolveRasterSsaoBias(float sceneDiagonal) =>
            MathF.Max(MathF.Abs(sceneDiagonal), 1e-6f) * 6.25e-6f;

        /// <summary>
        /// A device loss takes priority over every per-viewport status, and an unknown key reports
        /// "Disabled".
        /// </summary>
        internal string GetViewportEffectsStatus(object viewportKey)
        {
            if (IsDeviceLost)
            {
                return DeviceLostStatus;
            }
            lock (_viewportEffects)
            {
                if (!_viewportEffects.TryGetValue(viewportKey, out EffectsState? state))
                {
                    return "Disabled";
                }
                lock (state.Sync) return state.Status;
            }
        }

        /// <summary>
        /// Only the current viewport's controller is notified, and nothing happens there when no
        /// viewport is current; ground drawing is switched off either way.
        /// </summary>
        internal void NotifyViewportEffectsActivity()
        {
            _currentEffects?.Controller.NotifyActivity();
            _drawViewportGround = false;
        }

        /// <summary>
        /// Returns early when the value has not changed, so repeated calls with the same flag
        /// neither wake the controllers nor clear ground drawing. The new flag is read by the next
        /// SetViewportEffectsContext call.
        /// </summary>
        public void SetViewportLayoutPending(bool pending)
        {
            if (_viewportLayoutPending == pending)
            {
                return;
            }
            _viewportLayoutPending = pending;
            lock (_viewportEffects)
            {
                foreach (EffectsState state in _viewportEffects.Values)
                {
                    state.Controller.NotifyActivity();
                }
            }
            _drawViewportGround = false;
        }

        /// <summary>
        /// Clears the raster SSAO pause and turns SSAO back on if raster AO was requested. Every
        /// viewport that was interacting is cleared and repainted; viewports that were not
        /// interacting are skipped. Repaint callbacks are collected under the locks and called
        /// after both locks are released, so the callbacks run with no backend lock held.
        /// </summary>
        internal void ResetViewportEffectsInteraction(string source)
        {
            // An empty source is reported as "unspecified", and the stored cause gets the "reset:"
            // prefix so diagnostics can tell it apart from real interaction causes.
            source = string.IsNullOrWhiteSpace(source) ? "unspecified" : source!;
            bool wasPaused = _rasterSsaoInteracting;
            string previousCause = _rasterSsaoInteractionCause;
            _rasterSsaoInteracting = false;
            _rasterSsaoInteractionCause = "reset:" + source;
            if (_rasterSsaoRequested)
            {
                SsaoEnabled = true;
            }
            var repaints = new List<Action>();
            lock (_viewportEffects)
            {
                foreach (EffectsState state in _viewportEffects.Values)
                {
                    lock (state.Sync)
                    {
                        if (!state.Interacting)
                        {
                            continue;
                        }
                        state.Interacting = false;
                        state.Controller.NotifyActivity();
                        if (state.Repaint != null)
                        {
                            repaints.Add(state.Repaint);
                        }
                    }
                }
            }
            VulkanOverlayDiagnostics.Status("SSAO_INTERACTION_RESET",
                $"{source}:{wasPaused}:{previousCause}:{repaints.Count}",
                $"source={source} rasterWasPaused={wasPaused} previousCause={previousCause} releasedContexts={repaints.Count}");
            foreach (Action repaint in repaints)
            {
                repaint();
            }
        }

        /// <summary>
        /// Keeps the entry but resets its controller, clears any pending request and the scene
        /// snapshots, and queues the displayed result for retirement. Unlike a release, the Ready
        /// result and the repaint callback are left in place. If the entry is current, ground
        /// drawing is turned off.
        /// </summary>
        internal void SuspendViewportEffectsContext(object viewportKey)
        {
            lock (_viewportEffects)
            {
                if (!_viewportEffects.TryGetValue(viewportKey, out EffectsState? state))
                {
                    return;
                }
                lock (state.Sync)
                {
                    state.Controller.UpdateState(0, state.Options, false, 0);
                    ClearEffectsRequest(state);
                    state.SceneSnapshots.Clear();
                    if (state.Displayed != null)
                    {
                        _retiredViewportEffects.Enqueue(state.Displayed);
                    }
                    state.Displayed = null;
                    state.Status = "Paused while viewport is hidden";
                }
                if (ReferenceEquals(_currentEffects, state))
                {
                    _drawViewportGround = false;
                }
            }
        }

        /// <summary>
        /// Removes the entry and stops being current if it was. Its Stop token is cancelled before
        /// the state lock is taken, so delayed fade repaints for this viewport end. Both the Ready
        /// and Displayed results are queued for retirement, and the state moves to
        /// _closingViewportEffects instead of being discarded here.
        /// </summary>
        internal void ReleaseViewportEffectsContext(object viewportKey)
        {
            lock (_viewportEffects)
            {
                if (!_viewportEffects.Remove(viewportKey, out EffectsState? state))
                {
                    return;
                }
                if (ReferenceEquals(_currentEffects, state))
                {
                    _currentEffects = null;
                }
                state.Stop.Cancel();
                lock (state.Sync)
                {
                    state.Controller.NotifyActivity();
                    state.Request?.Dispose();
                    state.Request = null;
                    state.SceneSnapshots.Clear();
                    state.Repaint = null;
                    if (state.Ready != null)
                    {
                        _retiredViewportEffects.Enqueue(state.Ready);
                    }
                    if (state.Displayed != null)
                    {
                        _retiredViewportEffects.Enqueue(state.Displayed);
                    }
                    state.Ready = null;
                    state.Displayed = null;
                }
                _closingViewportEffects.Add(state);
            }
        }

        /// <summary>
        /// A view counts as pinned only when its handle is nonzero and its pin count is positive; 0
        /// is never looked up.
        /// </summary>
        private bool IsViewportTexturePinned(ulong view) =>
            view != 0 && _viewportTexturePins.TryGetValue(view, out int pins) && pins > 0;

        /// <summary>
        /// Returns the displayed AO buffer only when all four conditions hold: AO tracing is on, a
        /// displayed result exists, its generation matches the controller's generation, and the
        /// viewport is not interacting. Otherwise it returns the zeroed 16-byte buffer. For
        /// example, if the controller has moved to generation 5 while the displayed result is still
        /// 4, the neutral buffer is returned. A device loss throws through CheckDeviceResult before
        /// any state is read.
        /// </summary>
        internal (BufferInfo Buffer, ulong Size) RequireViewportAoBuffer()
        {
            if (IsDeviceLost)
            {
                CheckDeviceResult(Result.ErrorDeviceLost, "bind viewport ambient occlusion");
            }
            EffectsState? state = _currentEffects;
            if (state != null)
            {
                lock (state.Sync)
                {
                    if (state.Options.TraceAmbientOcclusion &&
                        state.Displayed is { } displayed &&
                        displayed.Generation == (uint)state.Controller.Generation &&
                        !state.Interacting)
                    {
                        return new(new BufferInfo { Buffer = displayed.Ao.Buffer }, displayed.Ao.Size);
                    }
                }
            }
            return RequireNeutralViewportEffectsBuffer();
        }

        /// <summary>
        /// Created once on first use and zeroed through its mapped pointer. The AO and shadow
        /// lookups share it, and both report its size as 16 bytes.
        /// </summary>
        private unsafe (BufferInfo Buffer, ulong Size) RequireNeutralViewportEffectsBuffer()
        {
            if (_neutralViewportAo == null)
            {
                CreateHostVisibleBuffer(16, BufferUsageFlags.StorageBufferBit, out Buffer buffer, out VulkanMemoryAllocation allocation);
                _neutralViewportAo = new BufferInfo { Buffer = buffer, Allocation = allocation };
                new Span<byte>(allocation.MappedPointer, 16).Clear();
            }
            return new(_neutralViewportAo, 16);
        }

        /// <summary>
        /// Applies the same generation and interaction rules as the AO lookup, but depends on
        /// surface-shadow tracing and returns the displayed Ground buffer.
        /// </summary>
        internal (BufferInfo Buffer, ulong Size) RequireViewportShadowBuffer()
        {
            EffectsState? state = _currentEffects;
            if (state != null)
            {
                lock (state.Sync)
                {
                    if (state.Options.TraceSurfaceShadows && state.Displayed is
                    { Generation: var generation } displayed &&
                        generation == (uint)state.Controller.Generation &&
                        !state.Interacting)
                    {
                        return (new BufferInfo { Buffer = displayed.Ground.Buffer }, displayed.Ground.Size);
                    }
                }
            }
            return RequireNeutralViewportEffectsBuffer();
        }

        /// <summary>
        /// A 32-byte uniform buffer, created once and zeroed. UpdateViewportShadowControls fills it
        /// with two Vector4 values.
        /// </summary>
        internal unsafe BufferInfo RequireViewportShadowControls()
        {
            if (_viewportShadowControls == null)
            {
                CreateHostVisibleBuffer(32, BufferUsageFlags.UniformBufferBit, out Buffer buffer, out VulkanMemoryAllocation allocation);
                _viewportShadowControls = new BufferInfo { Buffer = buffer, Allocation = allocation };
                new Span<byte>(allocation.MappedPointer, 32).Clear();
            }
            return _viewportShadowControls;
        }

        /// <summary>
        /// Writes the layout through the mapped pointer. The first Vector4 holds the shadow RGB
        /// plus the surface shadow amount. The second Vector4 holds the fade amount in x, with the
        /// other components zero. Both are zero when no viewport is current or it is interacting,
        /// and the color is written only when surface shadows are traced.
        /// </summary>
        private unsafe void UpdateViewportShadowControls()
        {
            BufferInfo controls = RequireViewportShadowControls();
            System.Numerics.Vector4 color = System.Numerics.Vector4.Zero;
            float fade = 0f;
            EffectsState? state = _currentEffects;
            if (state != null)
            {
                lock (state.Sync)
                {
                    ViewportEffectsOptions options = state.Options;
                    if (!state.Interacting) fade = state.FrameFadeAmount;
                    if (options.TraceSurfaceShadows && !state.Interacting)
                        color = new System.Numerics.Vector4(options.ShadowColor.RF, options.ShadowColor.GF, options.ShadowColor.BF, (float)options.SurfaceShadowAmount);
                }
            }
            *(System.Numerics.Vector4*)controls.Allocation.MappedPointer = color;
            *(System.Numerics.Vector4*)(controls.Allocation.MappedPointer + sizeof(System.Numerics.Vector4)) = new System.Numerics.Vector4(fade, 0f, 0f, 0f);
        }

        /// <summary>
        /// A smoothstep over 0.4 seconds. For example, 0.2 s gives t=0.5, so 0.25 × (3 − 1) = 0.5,
        /// and 0.1 s gives t=0.25, so 0.0625 × 2.5 = 0.15625. It returns 0 while interacting, or
        /// when the displayed result is missing or stale.
        /// </summary>
        private static float CompletedEffectsFadeAmount(EffectsState state)
        {
            if (state.Interacting || state.Displayed == null ||
                state.Displayed.Generation != (uint)state.Controller.Generation)
            {
                return 0;
            }
            float elapsed = (float)Math.Clamp(Stopwatch.GetElapsedTime(state.FadeStartedAt).TotalSeconds / 0.4, 0, 1);
            return elapsed * elapsed * (3 - 2 * elapsed);
        }

        /// <summary>
        /// Schedules at most one delayed repaint per displayed generation, tracked through
        /// FadeRepaintGeneration, and stops once the fade reaches 1. The caller is expected to hold
        /// state.Sync, since state fields are read here without locking. The task is not awaited,
        /// and the state's Stop token cancels it.
        /// </summary>
        private void QueueCompletedEffectsFadeRepaint(EffectsState state)
        {
            if (state.Displayed == null || state.Interacting || state.FrameFadeAmount >= 1 ||
                state.Stop.IsCancellationRequested || IsDeviceLost || _viewportEffectsStopping)
            {
                return;
            }
            uint generation = state.Displayed.Generation;
            if (generation != (uint)state.Controller.Generation ||
                state.FadeRepaintGeneration == generation)
            {
                return;
            }
            state.FadeRepaintGeneration = generation;
            _ = RepaintCompletedEffectsFadeAfterDelay(state, generation, state.Stop.Token);
        }

        /// <summary>
        /// Waits 100 ms, then asks the shared deferred-repaint helper for a repaint, but only if
        /// this state is still current. Cancellation during the delay ends the task quietly.
        /// </summary>
        private async System.Threading.Tasks.Task RepaintCompletedEffectsFadeAfterDelay(
            EffectsState state, uint generation, System.Threading.CancellationToken stop)
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(100, stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (stop.IsCancellationRequested || IsDeviceLost || _viewportEffectsStopping)
            {
                return;
            }
            lock (_viewportEffects)
            {
                if (_currentEffects != state)
                {
                    return;
                }
                // The helper is created once. CanRetryViewportFrame decides when it may run, and
                // when it fires it repaints whichever state is current at that moment.
                if (_viewportDeferredRepaint == null)
                {
                    _viewportDeferredRepaint = new ViewportDeferredRepaint(
                        CanRetryViewportFrame,
                        () =>
                        {
                            if (_currentEffects is { } currentState)
                                RequestEffectsRepaint(currentState, "GPU ready; deferred frame");
                        },
                        error => System.Diagnostics.Trace.TraceError(
                            $"Completed ambient-occlusion fade repaint failed: {error.Message}"));
                }
                _viewportDeferredRepaint.Request();
            }
        }

        /// <summary>
        /// Shares _viewportDeferredRepaint with the fade path. Whichever path creates it first also
        /// fixes its error handler: this path ignores errors, while the fade path traces them.
        /// </summary>
        private void RequestViewportEffectsRetry()
        {
            if (IsDeviceLost || _viewportEffectsStopping)
            {
                return;
            }
            lock (_viewportEffects)
            {
                if (_viewportEffectsStopping || _currentEffects == null)
                {
                    return;
                }
                _viewportDeferredRepaint ??= new ViewportDeferredRepaint(
                    CanRetryViewportFrame,
                    () =>
                    {
                        if (_currentEffects is { } currentState)
                        {
                            RequestEffectsRepaint(currentState, "GPU ready; deferred frame");
                        }
                    },
                    error => { });
                _viewportDeferredRepaint.Request();
            }
        }

        /// <summary>
        /// A true result lets the deferred repaint go ahead. It is also true when the device is
        /// lost, effects are stopping or the backend is disposed. It is false when no
        /// resource-mutation lease can be obtained, when ray-tracing fences are still pending, or
        /// when the raster fence has not signaled.
        /// </summary>
        private bool CanRetryViewportFrame()
        {
            if (IsDeviceLost || _viewportEffectsStopping || _disposed)
            {
                return true;
            }
            if (!TryAcquireGpuWork(GpuWorkKind.ResourceMutation, out GpuWorkLease deferralLease))
            {
                return false;
            }
            try
            {
                if (HasPendingRtSubmissions)
                {
                    // While ray-tracing fences are pending the retry waits, unless polling them
                    // has just found the device lost.
                    return IsDeviceLost;
                }
                if (_inFlightFence.Handle == 0)
                {
                    return true;
                }
                Result result = ObserveDeviceResult(_vk.GetFenceStatus(_device, _inFlightFence),
                    "query completion for deferred repaint");
                if (result == Result.NotReady)
                {
                    return false;
                }
                // Device loss is already recorded by ObserveDeviceResult, so it skips
                // CheckDeviceResult and lets the repaint go ahead. Any other unexpected result
                // goes through CheckDeviceResult.
                if (result != Result.ErrorDeviceLost)
                {
                    CheckDeviceResult(result, "prepare deferred repaint");
                }
                return true;
            }
            finally
            {
                ReleaseGpuWork(deferralLease);
            }
        }

        /// <summary>
        /// Reads the repaint callback under the state lock but calls it outside the lock. A
        /// cancelled state yields no callback. ObjectDisposedException and
        /// InvalidOperationException thrown by the callback are caught and dropped, so they do not
        /// reach the deferred-repaint helper or other callers.
        /// </summary>
        private void RequestEffectsRepaint(EffectsState state, string reason)
        {
            if (IsDeviceLost || _viewportEffectsStopping)
            {
                return;
            }
            Action? repaint;
            lock (state.Sync)
            {
                repaint = state.Stop.IsCancellationRequested ? null : state.Repaint;
            }
            try
            {
                if (repaint != null && !IsDeviceLost && !_viewportEffectsStopping)
                {
                    repaint();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
