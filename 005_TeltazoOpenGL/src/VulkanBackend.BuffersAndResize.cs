/*
 * Creates and updates device-local vertex, index and flag buffers, releases GPU buffers, images
 * and descriptor sets, copies buffer data into images, picks an MSAA sample count and applies
 * swapchain resizes. The create methods call CreateBuffer and then UploadBufferData. Most release
 * paths go through EnqueueDeferredFree, which stamps each entry with ReadyFrame = _frameSerial
 * plus a frame lag. ProcessDeferredFrees destroys an entry once that frame is reached, or at once
 * when WaitForGpuIdle forces it after the device is idle. Resize stores only the newest request in
 * _pendingResize; TryApplyPendingResize applies it under a GPU-work lease and _frameLifecycleSync,
 * then rebuilds the swapchain-dependent objects in dependency order.
 */
using Silk.NET.Vulkan;
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using Vk = Silk.NET.Vulkan.Vk;
using VulkanBuffer = Silk.NET.Vulkan.Buffer;
using SkiaSharp;



namespace Teltazo.OpenGL {
public partial class VulkanBackend
{
    /// <summary>
    /// Creates the fence only when none exists. It is created signaled, so a wait issued before any
    /// submission does not block.
    /// </summary>
    private unsafe void EnsureOneShotFence()
    {
        if (_oneShotFence.Handle != 0) return;

        var fenceInfo = new FenceCreateInfo
        {
            SType = StructureType.FenceCreateInfo,
            Flags = FenceCreateFlags.SignaledBit
        };

        var result = _vk.CreateFence(_device, in fenceInfo, null, out _oneShotFence);
        CheckDeviceResult(result, "create one-shot fence");
    }

    /// <summary>
    /// The host cannot put a Vulkan fence back into the signaled state, so the fence is destroyed
    /// and recreated signaled. This leaves it signaled whatever state it was in before.
    /// </summary>
    private unsafe void RestoreSignaledOneShotFence()
    {
        if (_oneShotFence.Handle != 0)
        {
            _vk.DestroyFence(_device, _oneShotFence, null);
            _oneShotFence = default;
        }

        EnsureOneShotFence();
    }



    /// <summary>
    /// The buffer lives in device-local memory, and the TransferDstBit usage is what lets it be the
    /// destination of the upload that follows. sizeInBytes is used exactly as given, so the caller
    /// must pass the array length times the vertex stride.
    /// </summary>
    public BufferInfo CreateVertexBuffer(VertexPNId[] data, int sizeInBytes)
    {
        var info = new BufferInfo();
        CreateBuffer((ulong)sizeInBytes, BufferUsageFlags.VertexBufferBit | BufferUsageFlags.TransferDstBit, MemoryPropertyFlags.DeviceLocalBit, out var buffer, out var allocation);
        info.Buffer = buffer;
        info.Allocation = allocation;
        UploadBufferData(data, info.Buffer, (ulong)sizeInBytes);
        return info;
    }
    /// <summary>
    /// Same allocate-then-upload sequence as the other CreateVertexBuffer overloads; only the
    /// element type of the source array differs.
    /// </summary>
    public BufferInfo CreateVertexBuffer(VertexPId[] data, int sizeInBytes)
    {
        var info = new BufferInfo();
        CreateBuffer((ulong)sizeInBytes, BufferUsageFlags.VertexBufferBit | BufferUsageFlags.TransferDstBit, MemoryPropertyFlags.DeviceLocalBit, out var buffer, out var allocation);
        info.Buffer = buffer;
        info.Allocation = allocation;
        UploadBufferData(data, info.Buffer, (ulong)sizeInBytes);
        return info;
    }

    /// <summary>
    /// Same allocate-then-upload sequence as the other CreateVertexBuffer overloads, here for
    /// VertexPNUVId elements.
    /// </summary>
    public BufferInfo CreateVertexBuffer(VertexPNUVId[] data, int sizeInBytes)
    {
        var info = new BufferInfo();
        CreateBuffer((ulong)sizeInBytes, BufferUsageFlags.VertexBufferBit | BufferUsageFlags.TransferDstBit, MemoryPropertyFlags.DeviceLocalBit, out var buffer, out var allocation);
        info.Buffer = buffer;
        info.Allocation = allocation;
        UploadBufferData(data, info.Buffer, (ulong)sizeInBytes);
        return info;

    }


    /// <summary>
    /// For a raw float array the size is four bytes per float, so 300 floats need sizeInBytes =
    /// 1200.
    /// </summary>
    public BufferInfo CreateVertexBuffer(float[] data, int sizeInBytes)
    {
        var info = new BufferInfo();
        CreateBuffer((ulong)sizeInBytes, BufferUsageFlags.VertexBufferBit | BufferUsageFlags.TransferDstBit, MemoryPropertyFlags.DeviceLocalBit, out var buffer, out var allocation);
        info.Buffer = buffer;
        info.Allocation = allocation;
        UploadBufferData(data, info.Buffer, (ulong)sizeInBytes);
        return info;
    }

    /// <summary>
    /// Indices are int, so each one takes four bytes: 36 indices need sizeInBytes = 144.
    /// </summary>
    public BufferInfo CreateIndexBuffer(int[] data, int sizeInBytes)
    {
        var info = new BufferInfo();
        CreateBuffer((ulong)sizeInBytes, BufferUsageFlags.IndexBufferBit | BufferUsageFlags.TransferDstBit, MemoryPropertyFlags.DeviceLocalBit, out var buffer, out var allocation);
        info.Buffer = buffer;
        info.Allocation = allocation;
        UploadBufferData(data, info.Buffer, (ulong)sizeInBytes);
        return info;
    }

    // Overloads for updating existing buffers at an offset
    public void UpdateSSBOFlagsBuffer(MeshFlagsBufferInfo bufferInfo, uint[] data, int offset, int sizeInBytes)
    {
        // Writes into the existing FlagsBuffer without reallocating it, so offset plus sizeInBytes
        // must stay within the size the buffer was created with.
        UploadBufferData(data, bufferInfo.FlagsBuffer, (ulong)sizeInBytes, offset);
    }

    /// <summary>
    /// Each Update overload writes into the buffer that already exists and never grows it; a larger
    /// payload needs a new buffer from CreateVertexBuffer or CreateIndexBuffer.
    /// </summary>
    public void UpdateVertexBuffer(BufferInfo bufferInfo, VertexPId[] data, int offset, int sizeInBytes)
    {
        UploadBufferData(data, bufferInfo.Buffer, (ulong)sizeInBytes, offset);
    }

    public void UpdateVertexBuffer(BufferInfo bufferInfo, VertexPNId[] data, int offset, int sizeInBytes)
    {
        UploadBufferData(data, bufferInfo.Buffer, (ulong)sizeInBytes, offset);
    }

    public void UpdateVertexBuffer(BufferInfo bufferInfo, VertexPNUVId[] data, int offset, int sizeInBytes)
    {
        UploadBufferData(data, bufferInfo.Buffer, (ulong)sizeInBytes, offset);
    }

    public void UpdateVertexBuffer(BufferInfo bufferInfo, float[] data, int offset, int sizeInBytes)
    {
        UploadBufferData(data, bufferInfo.Buffer, (ulong)sizeInBytes, offset);
    }

    public void UpdateIndexBuffer(BufferInfo bufferInfo, int[] data, int offset, int sizeInBytes)
    {
        UploadBufferData(data, bufferInfo.Buffer, (ulong)sizeInBytes, offset);
    }



    /// <summary>
    /// Destroys the buffer and frees its memory at once, with no frame lag, so the GPU must no
    /// longer be using it. Clearing the fields afterwards makes a repeated call find a zero handle
    /// and an invalid allocation, so nothing is destroyed twice.
    /// </summary>
    public void DeleteBuffer(BufferInfo bufferInfo)
    {
        DestroyBufferResources(bufferInfo.Buffer, bufferInfo.Allocation, default, default, isBufferAllocation: true);
        bufferInfo.Buffer = default;
        bufferInfo.Allocation = default;
    }

    /// <summary>
    /// A null argument is ignored. The buffer is released after the default lag of three frames,
    /// and the caller's fields are cleared at once.
    /// </summary>
    public void DeferDeleteBuffer(BufferInfo bufferInfo)
    {
        if (bufferInfo == null)
        {
            return;
        }

        EnqueueDeferredFree(bufferInfo.Buffer, bufferInfo.Allocation, default, default, isBufferAllocation: true);
        bufferInfo.Buffer = default;
        bufferInfo.Allocation = default;
    }

    /// <summary>
    /// Even the non-Defer name goes through the deferred path. It then clears all four fields so
    /// the caller's object no longer refers to handles that are queued for release.
    /// </summary>
    public void DeleteSSBOBuffer(MeshFlagsBufferInfo meshFlags)
    {
        DeferDeleteSSBOBuffer(meshFlags);
        meshFlags.FlagsBuffer = default;
        meshFlags.Allocation = default;
        meshFlags.DescriptorSet = default;
        meshFlags.DescriptorPool = default;
    }

    /// <summary>
    /// With the MeshFlags kind, DestroyBufferResources never recycles the descriptor set: when the
    /// entry comes due, the set is freed back to its pool, provided that pool is still alive.
    /// </summary>
    public void DeferDeleteSSBOBuffer(MeshFlagsBufferInfo meshFlags)
    {
        EnqueueDeferredFree(
            meshFlags.FlagsBuffer,
            meshFlags.Allocation,
            meshFlags.DescriptorSet,
            meshFlags.DescriptorPool,
            isBufferAllocation: true,
            DescriptorCacheKind.MeshFlags);
    }

    /// <summary>
    /// Like DeleteSSBOBuffer, this queues the release and then clears the caller's handles.
    /// </summary>
    public void DeletePrimitiveRecordBuffer(PrimitiveRecordBufferInfo primitiveRecords)
    {
        DeferDeletePrimitiveRecordBuffer(primitiveRecords);
        primitiveRecords.Buffer = default;
        primitiveRecords.Allocation = default;
        primitiveRecords.DescriptorSet = default;
        primitiveRecords.DescriptorPool = default;
    }

    /// <summary>
    /// The PrimitiveRecords kind is handled like MeshFlags: the set is freed to its pool, never
    /// recycled.
    /// </summary>
    public void DeferDeletePrimitiveRecordBuffer(PrimitiveRecordBufferInfo primitiveRecords)
    {
        EnqueueDeferredFree(
            primitiveRecords.Buffer,
            primitiveRecords.Allocation,
            primitiveRecords.DescriptorSet,
            primitiveRecords.DescriptorPool,
            isBufferAllocation: true,
            DescriptorCacheKind.PrimitiveRecords);
    }

    /// <summary>
    /// A null texture is ignored. The Texture kind is the only kind whose descriptor set is offered
    /// to RecycleDescriptorSet when the entry is destroyed. Because DescriptorPool is nullable
    /// here, a missing pool becomes a zero handle.
    /// </summary>
    public void DeferDeleteTexture(VulkanTextureInfo texture)
    {
        if (texture == null)
        {
            return;
        }

        EnqueueDeferredFree(
            default,
            texture.Allocation,
            texture.DescriptorSet,
            texture.DescriptorPool ?? default,
            isBufferAllocation: false,
            DescriptorCacheKind.Texture,
            texture.Image,
            texture.View);

        // Resetting CurrentLayout to Undefined means any later reuse of this object starts without
        // an assumed image layout.
        texture.Image = default;
        texture.Allocation = default;
        texture.View = default;
        texture.CurrentLayout = ImageLayout.Undefined;
        texture.DescriptorSet = default;
        texture.DescriptorPool = null;
    }

    /// <summary>
    /// Only a descriptor set is released. If descriptorSet is a zero handle, EnqueueDeferredFree
    /// has nothing to do and returns without queuing anything.
    /// </summary>
    public void DeferDeleteTextureDescriptor(DescriptorSet descriptorSet, DescriptorPool descriptorPool)
    {
        EnqueueDeferredFree(
            default,
            default,
            descriptorSet,
            descriptorPool,
            isBufferAllocation: false,
            DescriptorCacheKind.Texture);
    }

    /// <summary>
    /// Map textures use a six-frame lag instead of three and have no descriptor set. Their
    /// DescriptorSet and DescriptorPool fields are left untouched on the object.
    /// </summary>
    public void DeferDeleteMapTexture(VulkanTextureInfo texture)
    {
        if (texture == null)
        {
            return;
        }

        EnqueueDeferredFree(
            default,
            texture.Allocation,
            default,
            default,
            isBufferAllocation: false,
            DescriptorCacheKind.None,
            texture.Image,
            texture.View,
            6);

        texture.Image = default;
        texture.Allocation = default;
        texture.View = default;
        texture.CurrentLayout = ImageLayout.Undefined;
    }

    /// <summary>
    /// Returns early when there is nothing to release; a descriptor pool alone does not count. Once
    /// the backend is disposed or has no device, resources are destroyed at once with recycleNow
    /// set. Otherwise the entry is due later: with _frameSerial = 100 and the default lag of 3,
    /// ReadyFrame is 103.
    /// </summary>
    private void EnqueueDeferredFree(
        VulkanBuffer buffer,
        VulkanMemoryAllocation allocation,
        DescriptorSet descriptorSet,
        DescriptorPool descriptorPool,
        bool isBufferAllocation,
        DescriptorCacheKind descriptorKind = DescriptorCacheKind.None,
        Image image = default,
        ImageView imageView = default,
        int frameLag = 3)
    {
        if (buffer.Handle == 0 && !allocation.IsValid && descriptorSet.Handle == 0 && image.Handle == 0 && imageView.Handle == 0)
        {
            return;
        }

        if (_disposed || _vk == null || _device.Handle == 0)
        {
            DestroyBufferResources(buffer, allocation, descriptorSet, descriptorPool, isBufferAllocation, descriptorKind, recycleNow: true, image: image, imageView: imageView);
            return;
        }

        _deferredFrees.Add(new DeferredGpuFree
        {
            ReadyFrame = _frameSerial + (ulong)frameLag,
            Buffer = buffer,
            Allocation = allocation,
            IsBufferAllocation = isBufferAllocation,
            DescriptorSet = descriptorSet,
            DescriptorPool = descriptorPool,
            DescriptorKind = descriptorKind,
            Image = image,
            ImageView = imageView
        });
    }

    /// <summary>
    /// Walks the list from the end so that RemoveAt(i) only shifts entries that have already been
    /// visited. forceAll ignores ReadyFrame but not viewport pinning, so a pinned entry survives
    /// even a forced pass.
    /// </summary>
    private void ProcessDeferredFrees(bool forceAll = false)
    {
        if (_deferredFrees.Count == 0)
        {
            return;
        }

        for (var i = _deferredFrees.Count - 1; i >= 0; i--)
        {
            var deferred = _deferredFrees[i];

            // Resources whose view is still pinned by a viewport are skipped
            // and released on a later pass once unpinned.
            if (IsViewportTexturePinned(deferred.ImageView.Handle))
            {
                continue;
            }

            // An entry with ReadyFrame 103 is destroyed once _frameSerial reaches 103, or at once
            // when forceAll is set.
            if (forceAll || _frameSerial >= deferred.ReadyFrame)
            {
                DestroyBufferResources(
                    deferred.Buffer,
                    deferred.Allocation,
                    deferred.DescriptorSet,
                    deferred.DescriptorPool,
                    deferred.IsBufferAllocation,
                    deferred.DescriptorKind,
                    recycleNow: true,
                    image: deferred.Image,
                    imageView: deferred.ImageView);
                _deferredFrees.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Returns true when there is no device or command pool to reset, and false on device loss. Any
    /// other failure throws. Resetting the pool returns every command buffer allocated from it to
    /// the initial state, so no buffer from that pool may still be pending; WaitForGpuIdle calls
    /// this only after the device is idle.
    /// </summary>
    private bool ResetRecordedGraphicsCommands(string operation)
    {
        if (_vk == null || _device.Handle == 0 || _commandPool.Handle == 0)
        {
            return true;
        }

        if (IsDeviceLost)
        {
            return false;
        }

        var result = _vk.ResetCommandPool(_device, _commandPool, 0);
        if (ObserveDeviceResult(result, operation) == Result.ErrorDeviceLost)
        {
            return false;
        }

        if (result != Result.Success)
        {
            throw new Exception($"Failed to reset recorded graphics commands: {result}");
        }

        // A reset invalidates any command buffer that might have been left
        // mid-recording by a throw; the next recording must open a fresh pass.
        _mainRenderPassActive = false;
        return true;
    }

    /// <summary>
    /// Destruction order: descriptor set, then image view before its image, then buffer, and memory
    /// last, after the objects bound to it. A descriptor set of a known kind without recycleNow is
    /// queued rather than destroyed, so only calls like DeleteBuffer, whose kind is None, destroy
    /// everything immediately.
    /// </summary>
    private unsafe void DestroyBufferResources(
        VulkanBuffer buffer,
        VulkanMemoryAllocation allocation,
        DescriptorSet descriptorSet,
        DescriptorPool descriptorPool,
        bool isBufferAllocation,
        DescriptorCacheKind descriptorKind = DescriptorCacheKind.None,
        bool recycleNow = false,
        Image image = default,
        ImageView imageView = default)
    {
        if (_vk == null)
        {
            return;
        }

        if (descriptorSet.Handle != 0)
        {
            if (!_disposed && descriptorKind != DescriptorCacheKind.None && !recycleNow)
            {
                EnqueueDeferredFree(
                    buffer,
                    allocation,
                    descriptorSet,
                    descriptorPool,
                    isBufferAllocation,
                    descriptorKind,
                    image,
                    imageView);
                return;
            }

            // Texture sets go first to RecycleDescriptorSet. If it declines, for every other kind,
            // or after disposal, the set is freed to its pool only when the pool handle is nonzero
            // and IsPoolAlive confirms the pool still exists.
            if (_disposed || descriptorKind != DescriptorCacheKind.Texture ||
                !VulkanPipelineMaster.RecycleDescriptorSet(descriptorKind, descriptorSet, descriptorPool))
            {
                if (descriptorPool.Handle != 0 && VulkanPipelineMaster.IsPoolAlive(descriptorKind, descriptorPool))
                {
                    _vk.FreeDescriptorSets(_device, descriptorPool, 1, in descriptorSet);
                }
            }
        }

        if (imageView.Handle != 0)
        {
            _vk.DestroyImageView(_device, imageView, null);
        }

        if (image.Handle != 0)
        {
            _vk.DestroyImage(_device, image, null);
        }

        if (buffer.Handle != 0)
        {
            // Destroyed buffers are counted before the handle is released.
            VulkanFrameCallCounters.NoteDestroyBuffer();
            _vk.DestroyBuffer(_device, buffer, null);
        }

        if (allocation.IsValid)
        {
            // isBufferAllocation chooses which allocator gets the memory back, so passing the
            // wrong value frees into the wrong allocator.
            if (isBufferAllocation)
            {
                FreeBufferAllocation(allocation);
            }
            else
            {
                FreeImageAllocation(allocation);
            }
        }

    }

    /// <summary>
    /// Invalid allocations are ignored, and nothing is freed when BufferAllocator is null.
    /// </summary>
    public void FreeBufferAllocation(VulkanMemoryAllocation allocation)
    {
        if (!allocation.IsValid)
        {
            return;
        }

        BufferAllocator?.Free(allocation);
    }

    /// <summary>
    /// Same rule as FreeBufferAllocation, but for the image allocator.
    /// </summary>
    public void FreeImageAllocation(VulkanMemoryAllocation allocation)
    {
        if (!allocation.IsValid)
        {
            return;
        }

        ImageAllocator?.Free(allocation);
    }

    /// <summary>Copies data from a buffer into an image using a one-shot command buffer.</summary>
    public void CopyBufferToImage(VulkanBuffer srcBuffer, Image dstImage, uint width, uint height)
    {
        // The one-shot pool is shared, and Vulkan requires command pools to be externally
        // synchronized, so every one-shot copy runs under _oneShotSync.
        lock (_oneShotSync)
        {
            CopyBufferToImageCore(srcBuffer, dstImage, width, height);
        }
    }

    /// <summary>
    /// Expects _oneShotSync to be held. Device loss is reported through CheckDeviceResult before
    /// any command buffer is allocated.
    /// </summary>
    private unsafe void CopyBufferToImageCore(VulkanBuffer srcBuffer, Image dstImage, uint width, uint height)
    {
        if (IsDeviceLost)
        {
            CheckDeviceResult(Result.ErrorDeviceLost, "copy texture");
        }

        var oneShotPool = GetOneShotCommandPool();
        var allocInfo = new CommandBufferAllocateInfo
        {
            SType = StructureType.CommandBufferAllocateInfo,
            Level = CommandBufferLevel.Primary,
            CommandPool = oneShotPool,
            CommandBufferCount = 1
        };

        CommandBuffer cmd;
        CheckDeviceResult(_vk.AllocateCommandBuffers(_device, in allocInfo, &cmd), "allocate texture-copy command buffer");

        var beginInfo = new CommandBufferBeginInfo
        {
            SType = StructureType.CommandBufferBeginInfo,
            Flags = CommandBufferUsageFlags.OneTimeSubmitBit
        };
        CheckDeviceResult(_vk.BeginCommandBuffer(cmd, in beginInfo), "begin texture-copy command buffer");

        // Layout transition UNDEFINED -> TRANSFER_DST
        var subRange = new ImageSubresourceRange
        {
            AspectMask = ImageAspectFlags.ColorBit,
            BaseMipLevel = 0,
            LevelCount = 1,
            BaseArrayLayer = 0,
            LayerCount = 1
        };

        // Moving from Undefined discards the image's old contents, which is acceptable only
        // because the copy overwrites it. The barrier covers just mip 0 and layer 0.
        var barrier1 = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = ImageLayout.Undefined,
            NewLayout = ImageLayout.TransferDstOptimal,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = dstImage,
            SubresourceRange = subRange,
            SrcAccessMask = AccessFlags.None,
            DstAccessMask = AccessFlags.TransferWriteBit
        };

        _vk.CmdPipelineBarrier(cmd,
            PipelineStageFlags.TopOfPipeBit,
            PipelineStageFlags.TransferBit,
            DependencyFlags.None,
            0, null,
            0, null,
            1, &barrier1);

        // Copy buffer to image
        var region = new BufferImageCopy
        {
            BufferOffset = 0,
            BufferRowLength = 0,
            BufferImageHeight = 0,
            ImageSubresource = new ImageSubresourceLayers
            {
                AspectMask = ImageAspectFlags.ColorBit,
                MipLevel = 0,
                BaseArrayLayer = 0,
                LayerCount = 1
            },
            ImageOffset = new Offset3D
            {
                X = 0,
                Y = 0,
                Z = 0
            },
            ImageExtent = new Extent3D
            {
                Width = width,
                Height = height,
                Depth = 1
            }
        };

        // A BufferRowLength and BufferImageHeight of zero mean the data is tightly packed, so
        // srcBuffer must hold width × height texels starting at offset 0. At 4 bytes per texel, a
        // 256×256 image needs 262,144 bytes.
        _vk.CmdCopyBufferToImage(cmd, srcBuffer, dstImage, ImageLayout.TransferDstOptimal, 1, &region);

        // Transition to SHADER_READ_ONLY_OPTIMAL
        var barrier2 = new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = ImageLayout.TransferDstOptimal,
            NewLayout = ImageLayout.ShaderReadOnlyOptimal,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = dstImage,
            SubresourceRange = subRange,
            SrcAccessMask = AccessFlags.TransferWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit
        };

        // Makes the transfer write visible to fragment-shader reads. Sampling the image in any
        // earlier shader stage is not covered by this barrier.
        _vk.CmdPipelineBarrier(cmd,
            PipelineStageFlags.TransferBit,
            PipelineStageFlags.FragmentShaderBit,
            DependencyFlags.None,
            0, null,
            0, null,
            1, &barrier2);

        CheckDeviceResult(_vk.EndCommandBuffer(cmd), "end texture-copy command buffer");
        // The command buffer is freed only after SubmitOneShotAndWait, because freeing a buffer
        // that is still pending is not allowed.
        SubmitOneShotAndWait(cmd, nameof(CopyBufferToImageCore));
        _vk.FreeCommandBuffers(_device, oneShotPool, 1, in cmd);
    }

    // ✅ helper: sample count to int
    private static int SampleCountToInt(SampleCountFlags flags)
    {
        // Matches single bits only, so a mask with several sample bits set maps to 1.
        return flags switch
        {
            SampleCountFlags.SampleCount64Bit => 64,
            SampleCountFlags.SampleCount32Bit => 32,
            SampleCountFlags.SampleCount16Bit => 16,
            SampleCountFlags.SampleCount8Bit => 8,
            SampleCountFlags.SampleCount4Bit => 4,
            SampleCountFlags.SampleCount2Bit => 2,
            _ => 1
        };
    }

    // ✅ Query device capabilities and select highest supported MSAA level (capped at the requested count)
    private SampleCountFlags ResolveMsaaSampleCount(int requestedSamples)
    {
        // A count is usable only if both color and depth attachments support it, hence the
        // intersection. The request is rounded up to a power of two, then the highest supported
        // count not above it is chosen. Example: a request of 6 gives maxRequested 8; if only 1, 2
        // and 4 are supported, 4 is returned. A request of 0 or less gives 1.
        _vk.GetPhysicalDeviceProperties(_physicalDevice, out var props);
        var colorMask = props.Limits.FramebufferColorSampleCounts;
        var depthMask = props.Limits.FramebufferDepthSampleCounts;
        var supportedMask = colorMask & depthMask;

        var maxRequested = requestedSamples <= 1 ? 1 :
                           requestedSamples <= 2 ? 2 :
                           requestedSamples <= 4 ? 4 :
                           requestedSamples <= 8 ? 8 :
                           requestedSamples <= 16 ? 16 :
                           requestedSamples <= 32 ? 32 : 64;

        var attemptOrder = new[] { 64, 32, 16, 8, 4, 2, 1 };

        foreach (var samples in attemptOrder)
        {
            if (samples > maxRequested) continue;
            var flag = IntToSampleCountFlag(samples);
            if ((supportedMask & flag) != 0) return flag;
        }

        return SampleCountFlags.SampleCount1Bit;
    }

    /// <summary>
    /// Any value that is not a power of two from 2 to 64 maps to single sampling.
    /// </summary>
    private static SampleCountFlags IntToSampleCountFlag(int samples)
    {
        return samples switch
        {
            64 => SampleCountFlags.SampleCount64Bit,
            32 => SampleCountFlags.SampleCount32Bit,
            16 => SampleCountFlags.SampleCount16Bit,
            8 => SampleCountFlags.SampleCount8Bit,
            4 => SampleCountFlags.SampleCount4Bit,
            2 => SampleCountFlags.SampleCount2Bit,
            _ => SampleCountFlags.SampleCount1Bit
        };
    }

    /// <summary>
    /// The cached path wins. Otherwise the saved path is loaded once, and the cache is filled along
    /// with a sibling .mtl path. Returns null when neither exists.
    /// </summary>
    public string CurrentRtObjPath
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_rtObjPath))
            {
                return _rtObjPath;
            }

            var lastPath = LoadLastRtObjPath();
            if (!string.IsNullOrWhiteSpace(lastPath))
            {
                _rtObjPath = lastPath;
                _rtMtlPath = Path.ChangeExtension(lastPath, ".mtl");
                return lastPath;
            }

            return null;
        }
    }

    public IwTArray<ShaderIBMesh> RtObjMeshes => _rtObjMeshes;

    /// <summary>
    /// The path is saved before the meshes are built, so a failed build still leaves it as the
    /// remembered path. The return is true whenever ray tracing is supported; without it, the
    /// method succeeds only if at least one mesh was built.
    /// </summary>
    public bool ReloadRayTracedSceneFromObj(string objPath)
    {
        if (string.IsNullOrWhiteSpace(objPath))
        {
            return false;
        }

        if (!File.Exists(objPath))
        {
            return false;
        }

        _rtObjPath = objPath;
        _rtMtlPath = Path.ChangeExtension(objPath, ".mtl");
        SaveLastRtObjPath(objPath);
        _rtObjMeshes.Clear();
        TryBuildDrawableMeshesForObj(objPath);
        return _rayTracingSupported || _rtObjMeshes.Size > 0;
    }

    /// <summary>
    /// The local function waits for idle, resets the command pool, then forces every deferred free.
    /// Resources are therefore freed only after the GPU is idle and no recorded commands remain. A
    /// device-lost result stops the sequence without throwing and leaves the queued frees in place.
    /// </summary>
    public void WaitForGpuIdle()
    {
        void WaitAndRetire()
        {
            VulkanFrameCallCounters.NoteDeviceWaitIdle();
            var result = WaitDeviceIdleSynchronized();
            if (result == Result.ErrorDeviceLost)
            {
                return;
            }

            ThrowOnError(result);
            if (!ResetRecordedGraphicsCommands("reset graphics commands after device idle"))
            {
                return;
            }

            ProcessDeferredFrees(true);
        }

        if (_vk == null || _device.Handle == 0 || IsDeviceLost)
        {
            return;
        }

        // With no active GPU work, ownerThreadId is null, which never equals the current thread
        // id, so the call takes the delegated path below.
        var ownerThreadId = Volatile.Read(ref _activeGpuWork)?.OwnerThreadId;
        if (ownerThreadId == Environment.CurrentManagedThreadId)
        {
            if (_inRenderLoop)
            {
                // The owning thread may not wait while it is recording a frame.
                throw new InvalidOperationException("Cannot wait for resource mutation while recording a frame.");
            }

            WaitAndRetire();
            return;
        }

        // On any thread that doesn't own the active work, the wait is handed to
        // RunAfterGpuIdleBeforeFrameRecording with an empty action.
        RunAfterGpuIdleBeforeFrameRecording(() => { });
    }

    /// <summary>
    /// Interlocked.Exchange replaces any earlier request, so only the most recent size is applied.
    /// A zero or negative dimension leaves the request pending without trying to apply it. If
    /// applying fails now, a retry is requested.
    /// </summary>
    public void Resize(int width, int height)
    {
        if (_device.Handle == 0 || _disposed || IsDeviceLost)
        {
            return;
        }

        RememberUiViewportSize(width, height);
        lock (_viewportEffects)
        {
            foreach (var effects in _viewportEffects.Values)
            {
                effects.Controller.NotifyActivity();
            }
        }

        _drawViewportGround = false;
        Interlocked.Exchange(ref _pendingResize, new SwapchainResizeRequest(width, height, _requestedMsaaSamples));
        if (width > 0 && height > 0 && !TryApplyPendingResize())
        {
            RequestViewportEffectsRetry();
        }
    }

    private void RequestSwapchainRecreate()
    {
        if (_device.Handle == 0 || _disposed || IsDeviceLost)
        {
            return;
        }

        // Clamping to at least 1 keeps a cached zero size from producing a request that
        // TryApplyPendingResize would always reject. This method never applies the request itself;
        // it only asks for a retry.
        var width = Math.Max(1, _uiViewportWidth);
        var height = Math.Max(1, _uiViewportHeight);
        Interlocked.Exchange(ref _pendingResize, new SwapchainResizeRequest(width, height, _requestedMsaaSamples));
        RequestViewportEffectsRetry();
    }

    /// <summary>
    /// Returns true when nothing is pending and false when the resize cannot be done yet; the
    /// caller retries in that case. The GPU-work lease is taken before _frameLifecycleSync and
    /// released in the finally block. The request is read again under the lock because another
    /// thread may have applied or replaced it in the meantime.
    /// </summary>
    private bool TryApplyPendingResize()
    {
        if (IsDeviceLost)
        {
            return false;
        }

        if (Volatile.Read(ref _pendingResize) == null)
        {
            return true;
        }

        if (!TryAcquireGpuWork(GpuWorkKind.ResourceMutation, out var lease))
        {
            return false;
        }

        try
        {
            lock (_frameLifecycleSync)
            {
                var request = Volatile.Read(ref _pendingResize);
                if (request == null)
                {
                    return true;
                }

                if (request.Width <= 0 || request.Height <= 0 || HasPendingRtSubmissions)
                {
                    return false;
                }

                if (_inFlightFence.Handle != 0)
                {
                    var fenceStatus = _vk.GetFenceStatus(_device, _inFlightFence);
                    if (ObserveDeviceResult(fenceStatus, "query raster completion before resize") == Result.ErrorDeviceLost)
                    {
                        return false;
                    }

                    // A frame that is still in flight makes the call give up instead of blocking,
                    // so the resize is tried again later.
                    if (fenceStatus == Result.NotReady)
                    {
                        return false;
                    }

                    ThrowOnError(fenceStatus);
                }

                WaitForGpuIdle();
                if (IsDeviceLost)
                {
                    return false;
                }

                _viewportCompositor?.Dispose();
                _viewportCompositor = null;
                _msaaSamples = request.Samples;
                ResizeSwapchainResources(request.Width, request.Height);
                // The request is cleared only if it is still the one just applied. If Resize
                // stored a newer size meanwhile, that request stays pending and false is returned
                // so it is applied next.
                Interlocked.CompareExchange(ref _pendingResize, null, request);
                return Volatile.Read(ref _pendingResize) == null;
            }
        }
        finally
        {
            ReleaseGpuWork(lease);
        }
    }

    /// <summary>
    /// Order matters: each step uses objects built by the ones before it. Image views need the
    /// swapchain, the render passes need the depth format, framebuffers need the render pass and
    /// the depth resources, and pipelines are rebuilt after the render pass. SSAO is sized from the
    /// actual swapchain extent, which can differ from the requested width and height.
    /// </summary>
    private unsafe void ResizeSwapchainResources(int width, int height)
    {
        CleanupSwapchainResources();
        TrimEmptyAllocatorBlocks("resize cleanup");
        CreateSwapchain(width, height);
        SyncViewportToSwapchain();
        CreateImageViews();
        ChooseDepthStencilFormat();
        CreateRenderPass();
        CreatePickingRenderPass();
        CreateDepthResources();
        CreateFramebuffers();
        VulkanPipelineMaster.RecreatePipelinesForShaders();
        CreateCommandBuffers();

        if (_ssaoManager != null)
        {
            _ssaoManager.Resize(_swapchainExtent.Width, _swapchainExtent.Height);
        }
        else if (_ssaoEnabled)
        {
            TryInitializeSsao();
        }

        // The ray-tracing storage image is freed view first, then image, then memory, and
        // recreated at the new size. The layout flag is reset because the new image starts without
        // a known layout.
        if (_rayTracingSupported && _rtInitialized)
        {
            if (_rtStorageImageView.Handle != 0)
            {
                _vk.DestroyImageView(_device, _rtStorageImageView, null);
                _rtStorageImageView = default;
            }

            if (_rtStorageImage.Handle != 0)
            {
                _vk.DestroyImage(_device, _rtStorageImage, null);
                _rtStorageImage = default;
            }

            if (_rtStorageImageAllocation.IsValid)
            {
                FreeImageAllocation(_rtStorageImageAllocation);
                _rtStorageImageAllocation = default;
            }

            _rtStorageImageLayoutInitialized = false;
            CreateRayTracingStorageImage();

            if (_rtDescriptorSet.Handle != 0)
            {
                var imageInfo = new DescriptorImageInfo
                {
                    ImageLayout = ImageLayout.General,
                    ImageView = _rtStorageImageView
                };

                var write = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = _rtDescriptorSet,
                    DstBinding = 1,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.StorageImage,
                    PImageInfo = &imageInfo
                };

                // Binding 1 of the ray-tracing descriptor set still points at the destroyed view,
                // so it is rewritten with the new view in the General layout.
                _vk.UpdateDescriptorSets(_device, 1, in write, 0, null);
            }
        }
    }

}
}
