/*
 * Reads object and face IDs back from two offscreen picking images around a screen point, uploads
 * floating-point radiance data into a sampled GPU texture, releases the picking resources, and
 * captures one rendered frame on request. Both picking reads copy a clamped square of each image
 * into two host-visible staging buffers, wait for the GPU, then copy the bytes into managed
 * arrays. ReadPickingDataAreaRaw returns every pixel, while ReadPickingDataArea reduces each array
 * to its most frequent nonzero ID through FindModeId. The radiance upload picks a float format the
 * device can filter, fills a temporary staging buffer with WriteRadiancePixels, and records the
 * copy and layout changes in UploadRadianceImage. CleanupPickingResources clears the flag that
 * every picking read checks first, so reads return empty results until the picking resources are
 * set up again.
 */
using Silk.NET.Vulkan;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Vk = Silk.NET.Vulkan;

namespace Teltazo.OpenGL
{
    public unsafe partial class VulkanBackend
    {
        /// <summary>
        /// Reads the picking data of every pixel in a square region.
        /// </summary>
        public PickingPixelData[] ReadPickingDataAreaRaw(int x, int y, int size = 20)
        {
            if (IsDeviceLost)
                return Array.Empty<PickingPixelData>();

            if (!_pickingResourcesInitialized)
                return Array.Empty<PickingPixelData>();

            // A size of zero or less becomes 1, which gives half = 0 and a single-pixel region at
            // the clamped point.
            size = Math.Max(1, size);
            int half = size / 2;
            // The region runs from x - half to x + half inclusive, so an even size spans size + 1
            // pixels: x = 100, size = 20 gives x0 = 90, x1 = 110, width 21. Near an edge it
            // shrinks instead of shifting: x = 3 gives x0 = 0, x1 = 13, width 14.
            int x0 = Math.Clamp(x - half, 0, (int)_swapchainExtent.Width - 1);
            int x1 = Math.Clamp(x + half, 0, (int)_swapchainExtent.Width - 1);
            int y0 = Math.Clamp(y - half, 0, (int)_swapchainExtent.Height - 1);
            int y1 = Math.Clamp(y + half, 0, (int)_swapchainExtent.Height - 1);

            int width = x1 - x0 + 1;
            int height = y1 - y0 + 1;
            int pixelCount = width * height;
            if (pixelCount == 0)
                return Array.Empty<PickingPixelData>();

            // Each pixel is one 32-bit ID in each image, so the region needs 4 bytes per pixel per
            // buffer; a 21 x 21 region needs 441 * 4 = 1764 bytes.
            ulong byteCount = (ulong)(pixelCount * 4);
            // The staging buffer and allocation fields are read only after this call, so the
            // locals hold whatever buffers are in place once it returns.
            EnsurePickingStagingCapacity(byteCount);
            var faceIdStaging = _pickingFaceIdStagingBuffer;
            var faceIdStagingAlloc = _pickingFaceIdStagingAllocation;
            var oidStaging = _pickingObjectIdStagingBuffer;
            var oidStagingAlloc = _pickingObjectIdStagingAllocation;

            // The command buffer is allocated from _commandPool and used for a single submission,
            // which is why it carries the one-time-submit flag.
            var cbAllocInfo = new Vk.CommandBufferAllocateInfo()
            {
                SType = Vk.StructureType.CommandBufferAllocateInfo,
                Level = Vk.CommandBufferLevel.Primary,
                CommandPool = _commandPool,
                CommandBufferCount = 1,
            };
            Vk.CommandBuffer cb;
            _vk.AllocateCommandBuffers(_device, in cbAllocInfo, &cb);

            var beginInfo = new Vk.CommandBufferBeginInfo()
            {
                SType = Vk.StructureType.CommandBufferBeginInfo,
                Flags = Vk.CommandBufferUsageFlags.OneTimeSubmitBit,
            };
            _vk.BeginCommandBuffer(cb, in beginInfo);

            // Face ID
            var copyFaceId = new Vk.BufferImageCopy
            {
                BufferOffset = 0,
                BufferRowLength = 0,
                BufferImageHeight = 0,
                ImageSubresource = new Vk.ImageSubresourceLayers
                {
                    AspectMask = Vk.ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                ImageOffset = new Vk.Offset3D { X = x0, Y = y0, Z = 0 },
                ImageExtent = new Vk.Extent3D { Width = (uint)width, Height = (uint)height, Depth = 1 }
            };
            // The copy states that the picking image is in TransferSrcOptimal layout, so the
            // picking pass must leave both images in that layout before this read. BufferRowLength
            // = 0 packs rows tightly, width values per row.
            _vk.CmdCopyImageToBuffer(cb, _pickingFaceIdImage, Vk.ImageLayout.TransferSrcOptimal, faceIdStaging, 1, &copyFaceId);

            // Object ID
            var copyObjectId = new Vk.BufferImageCopy
            {
                BufferOffset = 0,
                BufferRowLength = 0,
                BufferImageHeight = 0,
                ImageSubresource = new Vk.ImageSubresourceLayers
                {
                    AspectMask = Vk.ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                ImageOffset = new Vk.Offset3D { X = x0, Y = y0, Z = 0 },
                ImageExtent = new Vk.Extent3D { Width = (uint)width, Height = (uint)height, Depth = 1 }
            };
            // The object-ID copy uses the same offset and extent as the face-ID copy, so index i
            // refers to the same pixel in both staging buffers.
            _vk.CmdCopyImageToBuffer(cb, _pickingObjectIdImage, Vk.ImageLayout.TransferSrcOptimal, oidStaging, 1, &copyObjectId);

            _vk.EndCommandBuffer(cb);
            // The submission is waited on before anything else happens, so the command buffer can
            // be freed on the next line and the staging memory holds finished copies when the host
            // reads it.
            SubmitOneShotAndWait(cb, nameof(ReadPickingDataAreaRaw));
            _vk.FreeCommandBuffers(_device, _commandPool, 1, &cb);

            void* faceIdPtr;
            void* oidPtr;
            bool unmapFaceId = false, unmapOid = false;

            // A persistently mapped allocation is read through its existing pointer. Otherwise
            // only byteCount bytes are mapped at the allocation's offset, and the flag records
            // that this method must unmap them.
            if (faceIdStagingAlloc.IsMapped)
                faceIdPtr = faceIdStagingAlloc.MappedPointer;
            else
            {
                ThrowOnError(_vk.MapMemory(_device, faceIdStagingAlloc.Memory, faceIdStagingAlloc.Offset, byteCount, 0, &faceIdPtr));
                unmapFaceId = true;
            }

            if (oidStagingAlloc.IsMapped)
                oidPtr = oidStagingAlloc.MappedPointer;
            else
            {
                ThrowOnError(_vk.MapMemory(_device, oidStagingAlloc.Memory, oidStagingAlloc.Offset, byteCount, 0, &oidPtr));
                unmapOid = true;
            }

            // Create arrays to store all pixel data
            var faceIds = new uint[pixelCount];
            var objectIds = new uint[pixelCount];

            // Copy data to arrays
            fixed (uint* pFaceIds = faceIds)
            fixed (uint* pObjectIds = objectIds)
            {
                // Copy face IDs
                System.Buffer.MemoryCopy(faceIdPtr, pFaceIds, byteCount, byteCount);

                // Copy object IDs
                System.Buffer.MemoryCopy(oidPtr, pObjectIds, byteCount, byteCount);

                // Both unmaps happen after both copies, so neither pointer is released while it is
                // still being read.
                if (unmapFaceId)
                    _vk.UnmapMemory(_device, faceIdStagingAlloc.Memory);

                if (unmapOid)
                    _vk.UnmapMemory(_device, oidStagingAlloc.Memory);
            }

            // Create and return all pixel data
            var result = new PickingPixelData[pixelCount];
            int index = 0;

            // The loops walk rows top to bottom and pixels left to right, the same order as the
            // tightly packed staging data, so index equals (py - y0) * width + (px - x0) and each
            // entry gets its true screen coordinates.
            for (int py = y0; py <= y1; py++)
            {
                for (int px = x0; px <= x1; px++)
                {
                    result[index] = new PickingPixelData(px, py, faceIds[index], objectIds[index]);
                    index++;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the same clamped region as ReadPickingDataAreaRaw but returns a single pair: the
        /// most frequent nonzero face ID and the most frequent nonzero object ID, each chosen
        /// independently, so the pair may come from different pixels.
        /// </summary>
        public (uint faceId, uint objectId) ReadPickingDataArea(int x, int y, int size = 20)
        {
            // A lost device and uninitialized picking both give (0, 0), since default for this
            // tuple is also two zeros.
            if (IsDeviceLost)
                return default;

            if (!_pickingResourcesInitialized)
                return (0, 0);

            size = Math.Max(1, size);
            int half = size / 2;
            int x0 = Math.Clamp(x - half, 0, (int)_swapchainExtent.Width - 1);
            int x1 = Math.Clamp(x + half, 0, (int)_swapchainExtent.Width - 1);
            int y0 = Math.Clamp(y - half, 0, (int)_swapchainExtent.Height - 1);
            int y1 = Math.Clamp(y + half, 0, (int)_swapchainExtent.Height - 1);

            int width = x1 - x0 + 1;
            int height = y1 - y0 + 1;
            int pixelCount = width * height;
            if (pixelCount == 0)
                return (0, 0);

            ulong byteCount = (ulong)(pixelCount * 4);
            EnsurePickingStagingCapacity(byteCount);
            var faceIdStaging = _pickingFaceIdStagingBuffer;
            var faceIdStagingAlloc = _pickingFaceIdStagingAllocation;
            var oidStaging = _pickingObjectIdStagingBuffer;
            var oidStagingAlloc = _pickingObjectIdStagingAllocation;

            var cbAllocInfo = new Vk.CommandBufferAllocateInfo()
            {
                SType = Vk.StructureType.CommandBufferAllocateInfo,
                Level = Vk.CommandBufferLevel.Primary,
                CommandPool = _commandPool,
                CommandBufferCount = 1,
            };
            Vk.CommandBuffer cb;
            _vk.AllocateCommandBuffers(_device, in cbAllocInfo, &cb);

            var beginInfo = new Vk.CommandBufferBeginInfo()
            {
                SType = Vk.StructureType.CommandBufferBeginInfo,
                Flags = Vk.CommandBufferUsageFlags.OneTimeSubmitBit,
            };
            _vk.BeginCommandBuffer(cb, in beginInfo);

            // Face ID
            var copyFaceId = new Vk.BufferImageCopy
            {
                BufferOffset = 0,
                BufferRowLength = 0,
                BufferImageHeight = 0,
                ImageSubresource = new Vk.ImageSubresourceLayers
                {
                    AspectMask = Vk.ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                ImageOffset = new Vk.Offset3D { X = x0, Y = y0, Z = 0 },
                ImageExtent = new Vk.Extent3D { Width = (uint)width, Height = (uint)height, Depth = 1 }
            };
            _vk.CmdCopyImageToBuffer(cb, _pickingFaceIdImage, Vk.ImageLayout.TransferSrcOptimal, faceIdStaging, 1, &copyFaceId);

            // Object ID
            var copyObjectId = new Vk.BufferImageCopy
            {
                BufferOffset = 0,
                BufferRowLength = 0,
                BufferImageHeight = 0,
                ImageSubresource = new Vk.ImageSubresourceLayers
                {
                    AspectMask = Vk.ImageAspectFlags.ColorBit,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                ImageOffset = new Vk.Offset3D { X = x0, Y = y0, Z = 0 },
                ImageExtent = new Vk.Extent3D { Width = (uint)width, Height = (uint)height, Depth = 1 }
            };
            _vk.CmdCopyImageToBuffer(cb, _pickingObjectIdImage, Vk.ImageLayout.TransferSrcOptimal, oidStaging, 1, &copyObjectId);

            _vk.EndCommandBuffer(cb);
            SubmitOneShotAndWait(cb, nameof(ReadPickingDataArea));
            _vk.FreeCommandBuffers(_device, _commandPool, 1, &cb);

            void* faceIdPtr;
            void* oidPtr;
            bool unmapFaceId = false, unmapOid = false;

            if (faceIdStagingAlloc.IsMapped)
                faceIdPtr = faceIdStagingAlloc.MappedPointer;
            else
            {
                ThrowOnError(_vk.MapMemory(_device, faceIdStagingAlloc.Memory, faceIdStagingAlloc.Offset, byteCount, 0, &faceIdPtr));
                unmapFaceId = true;
            }

            if (oidStagingAlloc.IsMapped)
                oidPtr = oidStagingAlloc.MappedPointer;
            else
            {
                ThrowOnError(_vk.MapMemory(_device, oidStagingAlloc.Memory, oidStagingAlloc.Offset, byteCount, 0, &oidPtr));
                unmapOid = true;
            }

            // Create arrays to store all pixel data
            var faceIds = new uint[pixelCount];
            var objectIds = new uint[pixelCount];

            // Copy data to arrays
            fixed (uint* pFaceIds = faceIds)
            fixed (uint* pObjectIds = objectIds)
            {
                // Copy face IDs
                System.Buffer.MemoryCopy(faceIdPtr, pFaceIds, byteCount, byteCount);

                // Copy object IDs
                System.Buffer.MemoryCopy(oidPtr, pObjectIds, byteCount, byteCount);

                if (unmapFaceId)
                    _vk.UnmapMemory(_device, faceIdStagingAlloc.Memory);

                if (unmapOid)
                    _vk.UnmapMemory(_device, oidStagingAlloc.Memory);
            }

            // Zero is skipped when counting, so a region that is mostly background still yields
            // the object under part of it.
            uint resultFaceId = FindModeId(faceIds);
            uint resultObjectId = FindModeId(objectIds);

            return (resultFaceId, resultObjectId);
        }

        /// <summary>
        /// Counts each ID, then keeps the nonzero ID with the highest count, and returns 0 when the
        /// array is null or empty or holds only zeros. With ids {0, 0, 0, 7, 7, 3} the counts are
        /// 0:3, 7:2, 3:1, so the result is 7 even though 0 occurs most often.
        /// </summary>
        private static uint FindModeId(uint[] ids)
        {
            if (ids == null || ids.Length == 0)
                return 0;

            var counts = new Dictionary<uint, int>();
            foreach (var id in ids)
            {
                if (counts.ContainsKey(id))
                    counts[id]++;
                else
                    counts[id] = 1;
            }

            uint mode = 0;
            int maxCount = 0;
            foreach (var kvp in counts)
            {
                // Only a strictly greater count replaces the current choice, so among tied IDs the
                // first one enumerated with that count stays.
                if (kvp.Key != 0 && kvp.Value > maxCount)
                {
                    mode = kvp.Key;
                    maxCount = kvp.Value;
                }
            }

            if (mode == 0 && counts.ContainsKey(0))
                return 0;

            return mode;
        }

        /// <summary>
        /// Every handle is destroyed only if it is nonzero and is then reset to default, so calling
        /// this twice, or before initialization, does nothing for handles already released.
        /// </summary>
        public void CleanupPickingResources()
        {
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
            // The recorded capacity goes back to zero along with the released staging buffers.
            _pickingStagingCapacityBytes = 0;

            // The framebuffer is destroyed first because it refers to the views, and each view
            // goes before its image and each image before its memory. The render pass goes last.
            if (_pickingFramebuffer.Handle != 0) _vk.DestroyFramebuffer(_device, _pickingFramebuffer, null);
            _pickingFramebuffer = default;

            if (_pickingFaceIdView.Handle != 0) _vk.DestroyImageView(_device, _pickingFaceIdView, null);
            _pickingFaceIdView = default;
            if (_pickingFaceIdImage.Handle != 0) _vk.DestroyImage(_device, _pickingFaceIdImage, null);
            _pickingFaceIdImage = default;
            if (_pickingFaceIdAllocation.IsValid) FreeImageAllocation(_pickingFaceIdAllocation);
            _pickingFaceIdAllocation = default;

            if (_pickingObjectIdView.Handle != 0) _vk.DestroyImageView(_device, _pickingObjectIdView, null);
            _pickingObjectIdView = default;
            if (_pickingObjectIdImage.Handle != 0) _vk.DestroyImage(_device, _pickingObjectIdImage, null);
            _pickingObjectIdImage = default;
            if (_pickingObjectIdAllocation.IsValid) FreeImageAllocation(_pickingObjectIdAllocation);
            _pickingObjectIdAllocation = default;

            if (_pickingDepthView.Handle != 0) _vk.DestroyImageView(_device, _pickingDepthView, null);
            _pickingDepthView = default;
            if (_pickingDepthImage.Handle != 0) _vk.DestroyImage(_device, _pickingDepthImage, null);
            _pickingDepthImage = default;
            if (_pickingDepthAllocation.IsValid) FreeImageAllocation(_pickingDepthAllocation);
            _pickingDepthAllocation = default;

            if (_pickingRenderPass.Handle != 0) _vk.DestroyRenderPass(_device, _pickingRenderPass, null);
            _pickingRenderPass = default;

            // With the flag cleared, both picking reads return their empty results until the
            // resources are created again.
            _pickingResourcesInitialized = false;
        }

        /// <summary>
        /// Builds a device-local sampled texture from width x height pixels in row-major order and
        /// returns it in ShaderReadOnlyOptimal layout. On any failure the partly created image is
        /// released and the exception is rethrown.
        /// </summary>
        internal VulkanTextureInfo CreateRadianceTexture(Teltazo.SolidsSharp.Core.IwVector4f[] data, int width, int height)
        {
            ArgumentNullException.ThrowIfNull(data);
            // The product is computed as a checked long, so large dimensions cannot wrap around
            // and happen to match the array length.
            if (width <= 0 || height <= 0 || data.Length != checked((long)width * height))
                throw new ArgumentException("Radiance dimensions must match the pixel array.", nameof(data));

            var format = Vk.Format.R32G32B32A32Sfloat;
            Vk.FormatProperties properties;
            _vk.GetPhysicalDeviceFormatProperties(_physicalDevice, format, out properties);
            // RGBA 32-bit float is used only when optimal tiling supports both sampling and linear
            // filtering. Otherwise RGBA 16-bit float is tried under the same test, and if neither
            // passes the texture cannot be created.
            if ((properties.OptimalTilingFeatures & (Vk.FormatFeatureFlags.SampledImageBit | Vk.FormatFeatureFlags.SampledImageFilterLinearBit))
                != (Vk.FormatFeatureFlags.SampledImageBit | Vk.FormatFeatureFlags.SampledImageFilterLinearBit))
            {
                format = Vk.Format.R16G16B16A16Sfloat;
                _vk.GetPhysicalDeviceFormatProperties(_physicalDevice, format, out properties);
                if ((properties.OptimalTilingFeatures & (Vk.FormatFeatureFlags.SampledImageBit | Vk.FormatFeatureFlags.SampledImageFilterLinearBit))
                    != (Vk.FormatFeatureFlags.SampledImageBit | Vk.FormatFeatureFlags.SampledImageFilterLinearBit))
                {
                    throw new NotSupportedException("This Vulkan device cannot linearly sample floating-point HDR textures.");
                }
            }

            // The byte count follows the chosen format: 16 bytes per pixel at full precision, 8 at
            // half. A 1024 x 512 image needs 8,388,608 or 4,194,304 bytes.
            bool halfPrecision = format == Vk.Format.R16G16B16A16Sfloat;
            ulong byteCount = GetRadianceByteCount(data.Length, halfPrecision);
            // The staging memory is reached through a native pointer, so the size must fit this
            // process's pointer range, which matters most in a 32-bit process.
            if (byteCount > (ulong)nint.MaxValue)
                throw new NotSupportedException("HDR radiance staging exceeds this process's addressable memory range.");

            var imageProperties = new Vk.ImageFormatProperties();
            var propertyResult = _vk.GetPhysicalDeviceImageFormatProperties(
                _physicalDevice, format, Vk.ImageType.Type2D, Vk.ImageTiling.Optimal,
                Vk.ImageUsageFlags.TransferDstBit | Vk.ImageUsageFlags.SampledBit,
                0, out imageProperties);
            // An unsupported format is reported as NotSupportedException. Any other failed result
            // goes through CheckDeviceResult.
            if (propertyResult == Vk.Result.ErrorFormatNotSupported)
                throw new NotSupportedException($"This Vulkan device cannot upload sampled HDR textures in {format}.");
            CheckDeviceResult(propertyResult, "query HDR image limits");
            // The size is checked against the device's limits before anything is created, so an
            // oversized texture is rejected with its dimensions and byte count in the message.
            if ((uint)width > imageProperties.MaxExtent.Width ||
                (uint)height > imageProperties.MaxExtent.Height ||
                byteCount > imageProperties.MaxResourceSize)
            {
                throw new NotSupportedException(
                    $"HDR radiance texture {width}x{height} ({byteCount:N0} bytes) exceeds this device's image limits.");
            }

            var texture = new VulkanTextureInfo();
            Vk.Buffer staging = default;
            VulkanMemoryAllocation stagingAllocation = default;

            try
            {
                var imageInfo = new Vk.ImageCreateInfo
                {
                    SType = Vk.StructureType.ImageCreateInfo,
                    ImageType = Vk.ImageType.Type2D,
                    Extent = new Vk.Extent3D((uint)width, (uint)height, 1),
                    MipLevels = 1,
                    ArrayLayers = 1,
                    Format = format,
                    Tiling = Vk.ImageTiling.Optimal,
                    InitialLayout = Vk.ImageLayout.Undefined,
                    Usage = Vk.ImageUsageFlags.TransferDstBit | Vk.ImageUsageFlags.SampledBit,
                    SharingMode = Vk.SharingMode.Exclusive,
                    Samples = Vk.SampleCountFlags.Count1Bit
                };

                // texture.Image is written directly into the struct so the catch block can see and
                // destroy it if a later step fails.
                var result = _vk.CreateImage(_device, in imageInfo, null, out texture.Image);
                if (result != Vk.Result.Success)
                    throw new InvalidOperationException($"Unable to create HDR radiance image: {result}.");

                // The image memory must be device-local; the second flag set asks for no extra
                // properties.
                texture.Allocation = ImageAllocator.AllocateAndBindImage(
                    texture.Image,
                    Vk.MemoryPropertyFlags.DeviceLocalBit,
                    Vk.MemoryPropertyFlags.None);
                // The staging buffer is host-visible and coherent, so bytes written through the
                // mapped pointer reach the GPU copy without an explicit flush.
                CreateBuffer(byteCount, Vk.BufferUsageFlags.TransferSrcBit,
                    Vk.MemoryPropertyFlags.HostVisibleBit | Vk.MemoryPropertyFlags.HostCoherentBit,
                    out staging, out stagingAllocation);

                void* mapped = stagingAllocation.MappedPointer;
                // When the allocation is already mapped its pointer is reused. Otherwise this
                // method maps it and must unmap it afterwards, even when writing fails.
                bool mappedHere = !stagingAllocation.IsMapped;
                if (mappedHere)
                {
                    result = _vk.MapMemory(_device, stagingAllocation.Memory, stagingAllocation.Offset, byteCount, 0, &mapped);
                    if (result != Vk.Result.Success)
                        throw new InvalidOperationException($"Unable to map HDR radiance staging memory: {result}.");
                }

                try
                {
                    WriteRadiancePixels(data, halfPrecision, mapped, byteCount);
                }
                finally
                {
                    if (mappedHere) _vk.UnmapMemory(_device, stagingAllocation.Memory);
                }

                // Runs synchronously, so the staging buffer is no longer in use when the finally
                // block destroys it.
                UploadRadianceImage(staging, texture.Image, (uint)width, (uint)height);
                // Matches the final barrier recorded in UploadRadianceImage.
                texture.CurrentLayout = Vk.ImageLayout.ShaderReadOnlyOptimal;
                // The view is created last, so a failure at any earlier step leaves View at its
                // default handle and the catch block skips it.
                texture.View = CreateImageView(texture.Image, format, Vk.ImageAspectFlags.ColorBit);
                return texture;
            }
            catch
            {
                // Cleanup runs only on failure and releases the view, then the image, then its
                // memory; on success these belong to the returned texture.
                if (texture.View.Handle != 0) _vk.DestroyImageView(_device, texture.View, null);
                if (texture.Image.Handle != 0) _vk.DestroyImage(_device, texture.Image, null);
                if (texture.Allocation.IsValid) FreeImageAllocation(texture.Allocation);
                throw;
            }
            finally
            {
                // The staging buffer is released on success and on failure alike, because it is
                // needed only for the upload.
                if (staging.Handle != 0)
                {
                    VulkanFrameCallCounters.NoteDestroyBuffer();
                    _vk.DestroyBuffer(_device, staging, null);
                }
                if (stagingAllocation.IsValid) FreeBufferAllocation(stagingAllocation);
            }
        }

        /// <summary>
        /// Bytes needed for pixelCount RGBA pixels: 8 per pixel for half precision and 16 for full,
        /// so 3 pixels need 24 or 48 bytes. A negative count throws.
        /// </summary>
        internal static ulong GetRadianceByteCount(int pixelCount, bool halfPrecision)
        {
            if (pixelCount < 0)
                throw new ArgumentOutOfRangeException(nameof(pixelCount));
            return checked((ulong)pixelCount * (halfPrecision ? 8UL : 16UL));
        }

        /// <summary>
        /// Writes pixels as interleaved RGBA, channel x, y, z, w in that order, either as 32-bit
        /// floats or as 16-bit half-float bit patterns, into storage that must hold at least
        /// GetRadianceByteCount bytes.
        /// </summary>
        internal static unsafe void WriteRadiancePixels(
            Teltazo.SolidsSharp.Core.IwVector4f[] data,
            bool halfPrecision,
            void* storage,
            ulong destinationSize)
        {
            ArgumentNullException.ThrowIfNull(data);
            ulong required = GetRadianceByteCount(data.Length, halfPrecision);
            if (required > destinationSize)
                throw new ArgumentException("The destination is too small for the radiance pixels.", nameof(destinationSize));
            if (required > (ulong)nint.MaxValue)
                throw new NotSupportedException("HDR radiance staging exceeds this process's addressable memory range.");
            // A null destination is accepted only when there is nothing to write, that is, for an
            // empty array.
            if (required != 0 && storage == null) throw new ArgumentNullException(nameof(storage));

            // The counters are long so that pixel * 4 + channel is computed in 64 bits. Pixel 2,
            // channel 1 has index 9, which lands at byte 18 for half precision and byte 36 for
            // full precision.
            for (long pixel = 0; pixel < data.Length; pixel++)
            {
                var value = data[pixel];
                for (long channel = 0; channel < 4; channel++)
                {
                    float component = channel switch
                    {
                        0 => value.x,
                        1 => value.y,
                        2 => value.z,
                        _ => value.w
                    };
                    // NaN, infinities and negative values are all written as 0, so only finite
                    // non-negative radiance reaches the texture.
                    if (!float.IsFinite(component) || component < 0f) component = 0f;
                    long index = pixel * 4 + channel;
                    if (halfPrecision)
                    {
                        // 65504 is the largest finite half-float value, so a larger component
                        // throws instead of turning into infinity. The value goes through its raw
                        // bit pattern so it can be stored into the ushort view of the buffer.
                        if (component > 65504f) throw new NotSupportedException("HDR radiance exceeds this device's supported half-float texture range.");
                        ((ushort*)storage)[index] = BitConverter.HalfToUInt16Bits((Half)component);
                    }
                    else
                    {
                        ((float*)storage)[index] = component;
                    }
                }
            }
        }

        /// <summary>
        /// Records three steps in one command buffer: a transition to the transfer layout, the
        /// buffer-to-image copy, and a transition to the shader-read layout. It then submits and
        /// waits. It takes its command buffer from GetOneShotCommandPool rather than from
        /// _commandPool.
        /// </summary>
        private void UploadRadianceImage(Vk.Buffer staging, Vk.Image image, uint width, uint height)
        {
            var pool = GetOneShotCommandPool();
            var allocateInfo = new Vk.CommandBufferAllocateInfo
            {
                SType = Vk.StructureType.CommandBufferAllocateInfo,
                CommandPool = pool,
                Level = Vk.CommandBufferLevel.Primary,
                CommandBufferCount = 1
            };

            Vk.Result result;
            Vk.CommandBuffer command = default;
            result = _vk.AllocateCommandBuffers(_device, in allocateInfo, out command);
            if (result != Vk.Result.Success)
                throw new InvalidOperationException($"Unable to allocate HDR upload command: {result}.");

            try
            {
                var beginInfo = new Vk.CommandBufferBeginInfo
                {
                    SType = Vk.StructureType.CommandBufferBeginInfo,
                    Flags = Vk.CommandBufferUsageFlags.OneTimeSubmitBit
                };
                result = _vk.BeginCommandBuffer(command, in beginInfo);
                if (result != Vk.Result.Success)
                    throw new InvalidOperationException($"Unable to begin HDR upload: {result}.");

                // The old layout is Undefined, which discards whatever the new image held; nothing
                // earlier needs to finish, hence the top-of-pipe source stage. uint.MaxValue is
                // Vulkan's ignored queue family, so no ownership transfer takes place.
                var barrier = new Vk.ImageMemoryBarrier
                {
                    SType = Vk.StructureType.ImageMemoryBarrier,
                    Image = image,
                    OldLayout = Vk.ImageLayout.Undefined,
                    NewLayout = Vk.ImageLayout.TransferDstOptimal,
                    SrcQueueFamilyIndex = uint.MaxValue,
                    DstQueueFamilyIndex = uint.MaxValue,
                    DstAccessMask = Vk.AccessFlags.TransferWriteBit,
                    SubresourceRange = new Vk.ImageSubresourceRange(
                        Vk.ImageAspectFlags.ColorBit, 0, 1, 0, 1)
                };
                _vk.CmdPipelineBarrier(command,
                    Vk.PipelineStageFlags.TopOfPipeBit,
                    Vk.PipelineStageFlags.TransferBit,
                    0, 0, null, 0, null, 1, &barrier);

                // Offsets and row length are left at zero, so the copy reads the buffer as tightly
                // packed rows from its start, the layout WriteRadiancePixels produces.
                var region = new Vk.BufferImageCopy
                {
                    ImageSubresource = new Vk.ImageSubresourceLayers(
                        Vk.ImageAspectFlags.ColorBit, 0, 0, 1),
                    ImageExtent = new Vk.Extent3D(width, height, 1)
                };
                _vk.CmdCopyBufferToImage(command, staging, image,
                    Vk.ImageLayout.TransferDstOptimal, 1, &region);

                // The same barrier struct is reused. The transfer write must complete before any
                // later shader read, and AllCommands covers every stage that may sample the
                // texture.
                barrier.OldLayout = Vk.ImageLayout.TransferDstOptimal;
                barrier.NewLayout = Vk.ImageLayout.ShaderReadOnlyOptimal;
                barrier.SrcAccessMask = Vk.AccessFlags.TransferWriteBit;
                barrier.DstAccessMask = Vk.AccessFlags.ShaderReadBit;
                _vk.CmdPipelineBarrier(command,
                    Vk.PipelineStageFlags.TransferBit,
                    Vk.PipelineStageFlags.AllCommandsBit,
                    0, 0, null, 0, null, 1, &barrier);

                result = _vk.EndCommandBuffer(command);
                if (result != Vk.Result.Success)
                    throw new InvalidOperationException($"Unable to finish HDR upload: {result}.");
                SubmitOneShotAndWait(command, nameof(UploadRadianceImage));
            }
            finally
            {
                // Runs on success and on failure, but only once allocation has succeeded, because
                // the allocation failure throws before the try.
                _vk.FreeCommandBuffers(_device, pool, 1, &command);
            }
        }

        /// <summary>
        /// Sets the capture request, runs the caller's render action, and returns whatever frame
        /// data _capturedFrame holds when the action returns.
        /// </summary>
        public byte[] CaptureFrame(Action render)
        {
            ArgumentNullException.ThrowIfNull(render);
            // A capture already in progress, or a call made from inside the render loop, is
            // refused, so a capture request never nests inside another render.
            if (_frameCaptureRequested || _inRenderLoop)
                throw new InvalidOperationException("A frame is already being rendered.");
            if (!_frameCaptureSupported)
                throw new NotSupportedException("This Vulkan surface does not support viewport capture.");
            // The previous result is cleared first, so a render that produces no frame cannot
            // return stale data.
            _capturedFrame = null;
            _frameCaptureRequested = true;
            try
            {
                render();
                // When no frame was stored, the error message reports the device-lost status if
                // the device is lost, or otherwise that no new frame came.
                return _capturedFrame ?? throw new InvalidOperationException(
                    IsDeviceLost ? DeviceLostStatus : "The viewport did not produce a new frame.");
            }
            finally
            {
                // The return value has already been read when the finally block runs, so clearing
                // the field here does not affect the array handed to the caller, and later renders
                // no longer see a capture request.
                _frameCaptureRequested = false;
                _capturedFrame = null;
            }
        }
    }
}
