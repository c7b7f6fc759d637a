using System;
using System.IO;
using System.Linq;
using System.Threading;
using Silk.NET.Vulkan;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;
using System.Diagnostics;
using System.Buffers;
using System.Numerics;
using SkiaSharp;
using Avalonia;
using Exception = System.Exception;
using System.Globalization;
// Resolve ambiguity: use Vulkan's Semaphore instead of System.Threading.Semaphore
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace Teltazo.OpenGL
{
    public partial class VulkanBackend
    {
        private unsafe void BarrierGBufferForSsaoRead(CommandBuffer commandBuffer)
        {
            if (_ssaoManager == null) return;

            BarrierColorForShaderRead(commandBuffer, _ssaoManager.Resources.GBufferPosition);
            BarrierColorForShaderRead(commandBuffer, _ssaoManager.Resources.GBufferNormal);
            BarrierColorForShaderRead(commandBuffer, _ssaoManager.Resources.GBufferAlbedo);
            if (_ssaoManager.Resources.GBufferDepth.Handle == 0)
            {
                return;
            }

            var depthRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.DepthBit,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = 1
            };
            var depthBarrier = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = ImageLayout.DepthStencilReadOnlyOptimal,
                NewLayout = ImageLayout.DepthStencilReadOnlyOptimal,
                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                Image = _ssaoManager.Resources.GBufferDepth,
                SubresourceRange = depthRange,
                SrcAccessMask = AccessFlags.DepthStencilAttachmentWriteBit,
                DstAccessMask = AccessFlags.ShaderReadBit
            };
            _vk!.CmdPipelineBarrier(
                commandBuffer,
                PipelineStageFlags.EarlyFragmentTestsBit | PipelineStageFlags.LateFragmentTestsBit,
                PipelineStageFlags.FragmentShaderBit,
                DependencyFlags.None,
                0,
                null,
                0,
                null,
                1,
                &depthBarrier);
        }

        public void PrintGpuMemoryBudget() => PrintGpuMemoryInfo();

        internal ulong TrimEmptyAllocatorBlocks(string reason)
        {
            if (_vk == null || _device.Handle == 0 || _disposed || IsDeviceLost)
                return 0;
            if (Volatile.Read(ref _activeGpuWork)?.OwnerThreadId != Environment.CurrentManagedThreadId)
                throw new InvalidOperationException("Allocator trimming requires the existing GPU-work ownership lease.");
            if (HasPendingRtSubmissions)
                return 0;

#if DEBUG
            VulkanMemoryAllocator.DiagnosticTelemetry.SetTrimReason(reason);
#endif
            ulong released = BufferAllocator?.TrimEmptyBlocks() ?? 0;
            released += ImageAllocator?.TrimEmptyBlocks() ?? 0;
#if DEBUG
            VulkanMemoryAllocator.DiagnosticTelemetry.SetTrimReason(null);
#endif
            return released;
        }

        private static string GetAllocatorMemoryDiagnostic(string name, VulkanMemoryAllocator? allocator)
        {
            if (allocator == null)
                return $"{name}=unavailable";

            var stats = allocator.GetStatistics();
            return string.Create(CultureInfo.InvariantCulture,
                   $"{name}[blocks={stats.BlockCount} allocations={stats.AllocationCount} reservedMiB={stats.ReservedBytes / 1048576.0:F1} " +
                   $"usedMiB={stats.UsedBytes / 1048576.0:F1} freeMiB={stats.FreeBytes / 1048576.0:F1} emptyMiB={stats.EmptyBlockBytes / 1048576.0:F1} " +
                   $"trimmedTotalMiB={stats.ReleasedBytes / 1048576.0:F1}]");
        }

        public void PrintGpuMemoryInfo()
        {
        }

        [Conditional("DEBUG")]
        internal void PrintGpuMemoryInfo(string context)
        {
        }

        public unsafe void ClearDepthBuffer(CommandBuffer commandBuffer)
        {
            VulkanOverlayDiagnostics.DepthClear(_swapchainExtent);
            var attachment = new ClearAttachment
            {
                AspectMask = ImageAspectFlags.DepthBit,
                ColorAttachment = 0,
                ClearValue = new ClearValue { DepthStencil = new ClearDepthStencilValue { Depth = 0f, Stencil = 0 } }
            };
            var rect = new ClearRect
            {
                Rect = new Rect2D { Offset = new Offset2D { X = 0, Y = 0 }, Extent = _swapchainExtent },
                BaseArrayLayer = 0,
                LayerCount = 1
            };
            _vk!.CmdClearAttachments(commandBuffer, 1, &attachment, 1, &rect);
        }

        public unsafe void ClearStencilBuffer(CommandBuffer commandBuffer)
        {
            var attachment = new ClearAttachment
            {
                AspectMask = ImageAspectFlags.StencilBit,
                ColorAttachment = 0,
                ClearValue = new ClearValue { DepthStencil = new ClearDepthStencilValue { Depth = 0f, Stencil = 0 } }
            };
            var rect = new ClearRect
            {
                Rect = new Rect2D { Offset = new Offset2D { X = 0, Y = 0 }, Extent = _swapchainExtent },
                BaseArrayLayer = 0,
                LayerCount = 1
            };
            _vk!.CmdClearAttachments(commandBuffer, 1, &attachment, 1, &rect);
        }

        public unsafe void EndFrame()
        {
            lock (_frameLifecycleSync)
            {
                if (_khrSwapchain == null)
                    throw new InvalidOperationException("Vulkan not initialized");

                var frameWork = _rasterGpuWork ?? throw new InvalidOperationException("No raster frame is active.");
                bool submittedFrameInFlightFence = false;
                try
                {
                    if (IsDeviceLost) return;

                    var currentCommandBuffer = _commandBuffers![_currentFrame];

                    if (_mainRenderPassActive)
                    {
                        _vk!.CmdEndRenderPass(currentCommandBuffer);
                        _mainRenderPassActive = false;
                    }

                    RecordFrameCapture(currentCommandBuffer);

                    var endResult = _vk!.EndCommandBuffer(currentCommandBuffer);
                    ObserveDeviceResult(endResult, "end raster command");
                    if (endResult != Result.Success)
                    {
                        throw new Exception($"Failed to EndCommandBuffer: {endResult}");
                    }

                    var waitSemaphores = stackalloc[] { _imageAvailableSemaphore };
                    var waitStages = stackalloc[] { PipelineStageFlags.ColorAttachmentOutputBit };

                    var signalSemaphores = stackalloc[] { _renderFinishedSemaphores![(int)_currentFrame] };

                    var commandBuffer = currentCommandBuffer;
                    var submitInfo = new SubmitInfo
                    {
                        SType = StructureType.SubmitInfo,
                        WaitSemaphoreCount = 1,
                        PWaitSemaphores = waitSemaphores,
                        PWaitDstStageMask = waitStages,
                        CommandBufferCount = 1,
                        PCommandBuffers = &commandBuffer,
                        SignalSemaphoreCount = 1,
                        PSignalSemaphores = signalSemaphores
                    };

                    ResetInFlightFenceForSubmit();
                    submittedFrameInFlightFence = true;
                    endResult = SubmitGraphicsQueue(in submitInfo, _inFlightFence);
                    VulkanOverlayDiagnostics.Submission("SCENE_SUBMIT", currentCommandBuffer, _currentFrame, endResult);
                    if (endResult == Result.ErrorDeviceLost)
                    {
                        return;
                    }
                    if (endResult != Result.Success)
                    {
                        throw new Exception($"Failed to submit draw command buffer: {endResult}");
                    }
                    submittedFrameInFlightFence = false;

                    CompleteFrameCapture();

                    var swapchains = stackalloc[] { _swapchain };
                    var imageIndices = stackalloc[] { _currentFrame };

                    var presentInfo = new PresentInfoKHR
                    {
                        SType = StructureType.PresentInfoKhr,
                        WaitSemaphoreCount = 1,
                        PWaitSemaphores = signalSemaphores,
                        SwapchainCount = 1,
                        PSwapchains = swapchains,
                        PImageIndices = imageIndices
                    };

                    var presentResult = PresentQueue(in presentInfo);
                    VulkanOverlayDiagnostics.Submission("SCENE_PRESENT", currentCommandBuffer, _currentFrame, presentResult);
                    if (presentResult == Result.ErrorDeviceLost)
                    {
                        return;
                    }
                    else if (presentResult == Result.ErrorOutOfDateKhr || presentResult == Result.SuboptimalKhr)
                    {
                        RequestSwapchainRecreate();
                    }
                    else if (presentResult != Result.Success)
                    {
                        throw new Exception($"Failed to present viewport image: {presentResult}");
                    }
                }
                catch (Exception) when (IsDeviceLost)
                {
                    return;
                }
                finally
                {
                    try
                    {
                        if (submittedFrameInFlightFence && !IsDeviceLost)
                        {
                            RestoreSignaledInFlightFence();
                        }
                    }
                    finally
                    {
                        _mainRenderPassActive = false;
                        _inRenderLoop = false;
                        _rasterGpuWork = null;
                        ReleaseGpuWork(frameWork);
                    }
                }
            }
        }
        public void RememberUiClientSize(int width, int height)
        {
            RememberUiViewportSize(width, height);
        }

        public void SetViewport(int x, int y, int width, int height)
        {
            RememberUiViewportSize(width, height);
            SyncViewportToSwapchain();

            if (_vk == null || _commandBuffers == null || _commandBuffers.Length == 0 ||
                _currentFrame >= _commandBuffers.Length || _swapchainExtent.Width == 0 || _swapchainExtent.Height == 0)
            {
                return;
            }
            var viewport = new Silk.NET.Vulkan.Viewport
            {
                X = 0,
                Y = 0,
                Width = _swapchainExtent.Width,
                Height = _swapchainExtent.Height,
                MinDepth = 0,
                MaxDepth = 1
            };
            var scissor = new Silk.NET.Vulkan.Rect2D
            {
                Offset = new Silk.NET.Vulkan.Offset2D { X = 0, Y = 0 },
                Extent = _swapchainExtent
            };

            var commandBuffer = _commandBuffers[_currentFrame];
            if (commandBuffer.Handle == 0)
            {
                return;
            }

            _vk.CmdSetViewport(commandBuffer, 0, 1, in viewport);
            _vk.CmdSetScissor(commandBuffer, 0, 1, in scissor);
        }

        public (int Width, int Height) GetViewportSize()
        {
            return GetSwapchainSize();
        }

        public (int Width, int Height) GetSwapchainSize()
        {
            if (_swapchainExtent.Width > 0 && _swapchainExtent.Height > 0)
            {
                return ((int)_swapchainExtent.Width, (int)_swapchainExtent.Height);
            }

            // If the swapchain has not been created yet, fall back to the stored requested size.
            return (_viewportWidth, _viewportHeight);
        }

        public (int Width, int Height) GetUiViewportSize()
        {
            if (_uiViewportWidth > 0 && _uiViewportHeight > 0)
            {
                return (_uiViewportWidth, _uiViewportHeight);
            }

            var (meshWidth, meshHeight) = MeshFactory.Instance.GetViewportSize();
            if (meshWidth > 0 && meshHeight > 0)
            {
                return (meshWidth, meshHeight);
            }

            return GetSwapchainSize();
        }

        /// <summary>
        /// Convert from UI logical coords to framebuffer pixel coords.
        /// UI coords are relative to the logical client size; the framebuffer is physical pixels.
        /// </summary>
        public void UiToFramebuffer(float uiX, float uiY, out int pixelX, out int pixelY)
        {
            var (uiW, uiH) = GetUiViewportSize();
            var (fbW, fbH) = GetSwapchainSize();

            float scaleX = uiW > 0 ? (float)fbW / uiW : 1.0f;
            float scaleY = uiH > 0 ? (float)fbH / uiH : 1.0f;

            pixelX = (int)MathF.Round(uiX * scaleX);
            pixelY = (int)MathF.Round(uiY * scaleY);
        }

        /// <summary>
        /// Scale a UI-logical size (e.g. Cursor.Size) to framebuffer pixels.
        /// </summary>
        public float UiSizeToFramebuffer(float uiSize)
        {
            var (uiW, uiH) = GetUiViewportSize();
            var (fbW, fbH) = GetSwapchainSize();

            float scaleX = uiW > 0 ? (float)fbW / uiW : 1.0f;
            float scaleY = uiH > 0 ? (float)fbH / uiH : 1.0f;

            // Average scale, same logic as UiToFramebuffer but for a radius
            return uiSize * 0.5f * (scaleX + scaleY);
        }

        private void RememberUiViewportSize(int width, int height)
        {
            if (width > 0)
                _uiViewportWidth = width;
            if (height > 0)
                _uiViewportHeight = height;
        }

        private void SyncViewportToSwapchain()
        {
            if (_swapchainExtent.Width > 0)
                _viewportWidth = (int)_swapchainExtent.Width;
            if (_swapchainExtent.Height > 0)
                _viewportHeight = (int)_swapchainExtent.Height;
        }

        public void SetWireframeEnabled(bool enabled)
        {
            _wireframeEnabled = enabled;
        }

        public void SetPointSpriteMode(bool useSpritePoints)
        {
            _useSpritePoints = useSpritePoints;
        }

        public void SetRayTracingEnabled(bool enabled)
        {
            _rayTracingEnabled = enabled && _rayTracingSupported;
        }

        private void EnsureRayTracingScaffoldInitialized()
        {
            if (!_rayTracingSupported || _rtInitialized || _vk == null)
                return;

            CreateRayTracingStorageImage();
            CreateRayTracingDescriptorSetLayoutAndPool();
            _rtInitialized = true;
        }

        /// <summary>
        /// Row-major 3x4 instance transform: identity rotation with the given translation.
        /// </summary>
        private static unsafe TransformMatrixKHR RtTranslation(float x, float y, float z)
        {
            TransformMatrixKHR transform = default;
            transform.Matrix[0] = 1f;
            transform.Matrix[3] = x;
            transform.Matrix[5] = 1f;
            transform.Matrix[7] = y;
            transform.Matrix[10] = 1f;
            transform.Matrix[11] = z;
            return transform;
        }

        private unsafe void CreateRayTracingTriangleScene()
        {
            string objPath = _rtObjPath;
            if (string.IsNullOrWhiteSpace(objPath))
            {
                objPath = LoadLastRtObjPath();
                if (!string.IsNullOrWhiteSpace(objPath))
                    _rtObjPath = objPath;
            }
            if (string.IsNullOrWhiteSpace(objPath))
            {
                objPath = "C:/Temp/RTTest.obj";
                _rtObjPath = objPath;
            }

            string mtlPath = _rtMtlPath;
            if (string.IsNullOrWhiteSpace(mtlPath) && !string.IsNullOrWhiteSpace(objPath))
            {
                mtlPath = Path.ChangeExtension(objPath, ".mtl");
                _rtMtlPath = mtlPath;
            }
            if (!string.IsNullOrWhiteSpace(mtlPath))
                LoadRtMaterialFromMtl(mtlPath);

            SaveLastRtObjPath(objPath);

            int meshCount = _rtObjMeshes.Size;
            var instances = new AccelerationStructureInstanceKHR[meshCount];
            int instanceIndex = 0;

            foreach (ShaderIBMesh mesh in _rtObjMeshes)
            {
                ShaderVBMesh vbMesh = mesh.VBMesh;

                // Build BLAS from the mesh's vertex/index data.
                var vertexAddress = GetBufferDeviceAddress(vbMesh.VulkanVBO.Buffer);
                var indexAddress = GetBufferDeviceAddress(mesh.VulkanIBO.Buffer);
                uint vertexCount = (uint)(vbMesh.Vertices.Size / 3);
                uint triangleCount = (uint)(mesh.Indices.Size / 3);

                var trianglesData = new AccelerationStructureGeometryTrianglesDataKHR
                {
                    SType = StructureType.AccelerationStructureGeometryTrianglesDataKhr,
                    VertexFormat = Format.R32G32B32Sfloat,
                    VertexData = new DeviceOrHostAddressConstKHR { DeviceAddress = vertexAddress },
                    VertexStride = 12,
                    IndexType = IndexType.Uint32,
                    IndexData = new DeviceOrHostAddressConstKHR { DeviceAddress = indexAddress },
                    MaxVertex = vertexCount,
                };

                var geometry = new AccelerationStructureGeometryKHR
                {
                    SType = StructureType.AccelerationStructureGeometryKhr,
                    GeometryType = GeometryTypeKHR.TrianglesKhr,
                    Flags = GeometryFlagsKHR.OpaqueBitKhr,
                    Geometry = new AccelerationStructureGeometryDataKHR { Triangles = trianglesData },
                };

                var buildRange = new AccelerationStructureBuildRangeInfoKHR
                {
                    PrimitiveCount = triangleCount,
                    PrimitiveOffset = 0,
                    FirstVertex = 0,
                    TransformOffset = 0,
                };

                var buildInfo = new AccelerationStructureBuildGeometryInfoKHR
                {
                    SType = StructureType.AccelerationStructureBuildGeometryInfoKhr,
                    Type = AccelerationStructureTypeKHR.BottomLevelKhr,
                    Flags = BuildAccelerationStructureFlagsKHR.PreferFastTraceBitKhr,
                    GeometryCount = 1,
                    PGeometries = &geometry,
                    Mode = BuildAccelerationStructureModeKHR.BuildKhr,
                };

                var sizesInfo = new AccelerationStructureBuildSizesInfoKHR
                {
                    SType = StructureType.AccelerationStructureBuildSizesInfoKhr
                };

                _khrAccelerationStructure!.GetAccelerationStructureBuildSizes(
                    _device,
                    AccelerationStructureBuildTypeKHR.DeviceKhr,
                    &buildInfo,
                    &triangleCount,
                    &sizesInfo);

                // Allocate BLAS buffer
                CreateBuffer(sizesInfo.AccelerationStructureSize,
                    BufferUsageFlags.AccelerationStructureStorageBitKhr | BufferUsageFlags.ShaderDeviceAddressBit,
                    MemoryPropertyFlags.DeviceLocalBit, out _rtBlasBuffer, out _rtBlasAllocation);

                var accelCreateInfo = new AccelerationStructureCreateInfoKHR
                {
                    SType = StructureType.AccelerationStructureCreateInfoKhr,
                    Buffer = _rtBlasBuffer,
                    Offset = 0,
                    Size = sizesInfo.AccelerationStructureSize,
                    Type = AccelerationStructureTypeKHR.BottomLevelKhr,
                };

                var blasResult = _khrAccelerationStructure.CreateAccelerationStructure(_device, &accelCreateInfo, null, out _rtBlas);
                if (blasResult != Result.Success)
                    throw new Exception($"Failed to create BLAS: {blasResult}");

                // Build BLAS on GPU
                CreateBuffer(sizesInfo.BuildScratchSize,
                    BufferUsageFlags.StorageBufferBit | BufferUsageFlags.ShaderDeviceAddressBit,
                    MemoryPropertyFlags.DeviceLocalBit, out var blasScratchBuffer, out var blasScratchAllocation);

                var scratchAddress = GetBufferDeviceAddress(blasScratchBuffer);
                buildInfo.ScratchData = new DeviceOrHostAddressKHR { DeviceAddress = scratchAddress };
                buildInfo.SrcAccelerationStructure = default;
                buildInfo.DstAccelerationStructure = _rtBlas;

                var cmdAlloc = new CommandBufferAllocateInfo
                {
                    SType = StructureType.CommandBufferAllocateInfo,
                    Level = CommandBufferLevel.Primary,
                    CommandPool = _commandPool,
                    CommandBufferCount = 1,
                };
                _vk!.AllocateCommandBuffers(_device, &cmdAlloc, out var buildCmd);

                var beginInfo = new CommandBufferBeginInfo
                {
                    SType = StructureType.CommandBufferBeginInfo,
                    Flags = CommandBufferUsageFlags.OneTimeSubmitBit,
                };
                _vk.BeginCommandBuffer(buildCmd, &beginInfo);

                var buildRangePtr = &buildRange;
                _khrAccelerationStructure!.CmdBuildAccelerationStructures(buildCmd, 1, &buildInfo, &buildRangePtr);

                _vk.EndCommandBuffer(buildCmd);
                SubmitOneShotAndWait(buildCmd, "CreateRayTracingTriangleScene");
                _vk.FreeCommandBuffers(_device, _commandPool, 1, &buildCmd);

                // Destroy the BLAS scratch buffer, but NOT the BLAS (kept for later ray tracing)
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, blasScratchBuffer, null);
                FreeBufferAllocation(blasScratchAllocation);

                // Get BLAS device address for the instance
                var blasGetAddrInfo = new AccelerationStructureDeviceAddressInfoKHR
                {
                    SType = StructureType.AccelerationStructureDeviceAddressInfoKhr,
                    AccelerationStructure = _rtBlas,
                };
                var blasGasRef = _khrAccelerationStructure.GetAccelerationStructureDeviceAddress(_device, &blasGetAddrInfo);

                instances[instanceIndex++] = new AccelerationStructureInstanceKHR
                {
                    Transform = RtTranslation(0f, 0f, 0f),
                    InstanceCustomIndex = 0,
                    Mask = 0xFF,
                    InstanceShaderBindingTableRecordOffset = 0,
                    Flags = GeometryInstanceFlagsKHR.TriangleFacingCullDisableBitKhr,
                    AccelerationStructureReference = blasGasRef,
                };
            }

            ulong instanceBufferSize = (ulong)(sizeof(AccelerationStructureInstanceKHR) * meshCount);
            CreateBuffer(instanceBufferSize,
                BufferUsageFlags.AccelerationStructureBuildInputReadOnlyBitKhr | BufferUsageFlags.ShaderDeviceAddressBit | BufferUsageFlags.TransferDstBit,
                MemoryPropertyFlags.DeviceLocalBit, out _rtInstanceBuffer, out _rtInstanceAllocation);
            UploadBufferData(instances, _rtInstanceBuffer, instanceBufferSize, 0);

            var instanceAddress = GetBufferDeviceAddress(_rtInstanceBuffer);

            var instancesData = new AccelerationStructureGeometryInstancesDataKHR
            {
                SType = StructureType.AccelerationStructureGeometryInstancesDataKhr,
                ArrayOfPointers = false,
                Data = new DeviceOrHostAddressConstKHR { DeviceAddress = instanceAddress },
            };

            var tlasGeometry = new AccelerationStructureGeometryKHR
            {
                SType = StructureType.AccelerationStructureGeometryKhr,
                GeometryType = GeometryTypeKHR.InstancesKhr,
                Geometry = new AccelerationStructureGeometryDataKHR { Instances = instancesData },
            };

            uint tlasPrimitiveCount = (uint)meshCount;

            var tlasBuildRange = new AccelerationStructureBuildRangeInfoKHR
            {
                PrimitiveCount = tlasPrimitiveCount,
                PrimitiveOffset = 0,
                FirstVertex = 0,
                TransformOffset = 0,
            };

            var tlasBuildInfo = new AccelerationStructureBuildGeometryInfoKHR
            {
                SType = StructureType.AccelerationStructureBuildGeometryInfoKhr,
                Type = AccelerationStructureTypeKHR.TopLevelKhr,
                Flags = BuildAccelerationStructureFlagsKHR.PreferFastTraceBitKhr,
                GeometryCount = 1,
                PGeometries = &tlasGeometry,
                Mode = BuildAccelerationStructureModeKHR.BuildKhr,
            };

            var tlasSizes = new AccelerationStructureBuildSizesInfoKHR
            {
                SType = StructureType.AccelerationStructureBuildSizesInfoKhr
            };

            _khrAccelerationStructure!.GetAccelerationStructureBuildSizes(
                _device,
                AccelerationStructureBuildTypeKHR.DeviceKhr,
                &tlasBuildInfo,
                &tlasPrimitiveCount,
                &tlasSizes);

            CreateBuffer(tlasSizes.AccelerationStructureSize,
                BufferUsageFlags.AccelerationStructureStorageBitKhr | BufferUsageFlags.ShaderDeviceAddressBit,
                MemoryPropertyFlags.DeviceLocalBit, out _rtTlasBuffer, out _rtTlasAllocation);

            var tlasCreateInfo = new AccelerationStructureCreateInfoKHR
            {
                SType = StructureType.AccelerationStructureCreateInfoKhr,
                Buffer = _rtTlasBuffer,
                Offset = 0,
                Size = tlasSizes.AccelerationStructureSize,
                Type = AccelerationStructureTypeKHR.TopLevelKhr,
            };

            var tlasResult = _khrAccelerationStructure.CreateAccelerationStructure(_device, &tlasCreateInfo, null, out _rtTlas);
            if (tlasResult != Result.Success)
                throw new Exception($"Failed to create TLAS: {tlasResult}");

            CreateBuffer(tlasSizes.BuildScratchSize,
                BufferUsageFlags.StorageBufferBit | BufferUsageFlags.ShaderDeviceAddressBit,
                MemoryPropertyFlags.DeviceLocalBit, out var tlasScratchBuffer, out var tlasScratchAllocation);

            var tlasScratchAddress = GetBufferDeviceAddress(tlasScratchBuffer);
            tlasBuildInfo.ScratchData = new DeviceOrHostAddressKHR { DeviceAddress = tlasScratchAddress };
            tlasBuildInfo.SrcAccelerationStructure = default;
            tlasBuildInfo.DstAccelerationStructure = _rtTlas;

            var cmdAlloc2 = new CommandBufferAllocateInfo
            {
                SType = StructureType.CommandBufferAllocateInfo,
                Level = CommandBufferLevel.Primary,
                CommandPool = _commandPool,
                CommandBufferCount = 1,
            };
            _vk!.AllocateCommandBuffers(_device, &cmdAlloc2, out var tlasBuildCmd);

            var beginInfo2 = new CommandBufferBeginInfo
            {
                SType = StructureType.CommandBufferBeginInfo,
                Flags = CommandBufferUsageFlags.OneTimeSubmitBit,
            };
            _vk.BeginCommandBuffer(tlasBuildCmd, &beginInfo2);

            var tlasBuildRangePtr = &tlasBuildRange;
            _khrAccelerationStructure!.CmdBuildAccelerationStructures(tlasBuildCmd, 1, &tlasBuildInfo, &tlasBuildRangePtr);

            _vk.EndCommandBuffer(tlasBuildCmd);

            SubmitOneShotAndWait(tlasBuildCmd, "CreateRayTracingTriangleScene");

            _vk.FreeCommandBuffers(_device, _commandPool, 1, &tlasBuildCmd);

            // Destroy TLAS scratch only
            VulkanFrameCallCounters.NoteDestroyBuffer();
            _vk.DestroyBuffer(_device, tlasScratchBuffer, null);
            FreeBufferAllocation(tlasScratchAllocation);

            // Write descriptor set for TLAS
            var asDesc = new WriteDescriptorSetAccelerationStructureKHR
            {
                SType = StructureType.WriteDescriptorSetAccelerationStructureKhr,
                AccelerationStructureCount = 1,
            };
            fixed (AccelerationStructureKHR* pTlas = &_rtTlas)
            {
                asDesc.PAccelerationStructures = pTlas;
                var descWrite = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    PNext = &asDesc,
                    DstSet = _rtDescriptorSet,
                    DstBinding = 0,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.AccelerationStructureKhr,
                };
                var vertexBufferInfo = new DescriptorBufferInfo
                {
                    Buffer = _rtVertexBuffer,
                    Offset = 0,
                    Range = Vk.WholeSize,
                };
                var indexBufferInfo = new DescriptorBufferInfo
                {
                    Buffer = _rtIndexBuffer,
                    Offset = 0,
                    Range = Vk.WholeSize,
                };
                var vertexBufferWrite = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = _rtDescriptorSet,
                    DstBinding = 2,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.StorageBuffer,
                    PBufferInfo = &vertexBufferInfo,
                };
                var indexBufferWrite = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = _rtDescriptorSet,
                    DstBinding = 3,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.StorageBuffer,
                    PBufferInfo = &indexBufferInfo,
                };
                var normalBufferInfo = new DescriptorBufferInfo
                {
                    Buffer = _rtNormalBuffer,
                    Offset = 0,
                    Range = Vk.WholeSize,
                };
                var normalBufferWrite = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = _rtDescriptorSet,
                    DstBinding = 4,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.StorageBuffer,
                    PBufferInfo = &normalBufferInfo,
                };
                var writes = stackalloc[] { descWrite, vertexBufferWrite, indexBufferWrite, normalBufferWrite };
                _vk.UpdateDescriptorSets(_device, 4, writes, 0, null);
            }
        }
    }
}
