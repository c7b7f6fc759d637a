/*
 * Renders one hardware ray-traced frame and presents it, or falls back to an empty swapchain frame
 * when ray tracing or the swapchain is unavailable. It also rebuilds GLSL shaders into SPIR-V with
 * an external glslangValidator when the source is newer, and loads the fixed SPIR-V files for the
 * triangle and ray-tracing stages. Sphere, ground and checker settings are clamped in public
 * setters and stored in fields, and BuildRtCameraPushConstants reads them on every ray-traced
 * frame together with the camera taken from the view and projection matrices. A frame runs in a
 * fixed order: wait on the fence, reset commands, prepare the scene and pipeline, acquire an
 * image, record, submit, present. Cleanup in finally blocks restores the fence, resets unsubmitted
 * commands and releases the GPU work lease.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;
using Silk.NET.Core;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using Teltazo.SolidsSharp.Core;
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace Teltazo.OpenGL
{
    public partial class VulkanBackend
    {
        /// <summary>
        /// Returns the remembered OBJ path only if three checks pass: the settings file exists, its
        /// trimmed text is not blank, and that text names a file that exists. Any I/O exception
        /// also yields null, so callers get a single "no usable path" answer for every failure.
        /// </summary>
        private static string? LoadLastRtObjPath()
        {
            try
            {
                string settingsPath = GetRtObjSettingsPath();
                if (!File.Exists(settingsPath))
                {
                    return null;
                }

                // Trim strips a trailing newline or spaces, so a settings file written as
                // "model.obj" plus a line ending still resolves to an existing file.
                string value = File.ReadAllText(settingsPath).Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }

                return File.Exists(value) ? value : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The width and height arguments are used only by the fallback path. The ray-traced path
        /// sizes the trace and the blit from _swapchainExtent instead.
        /// </summary>
        public unsafe void RenderRayTracedScene(float[] viewMatrix, float[] projectionMatrix, int width, int height)
        {
            // BeginFrame returning false means no frame was started, so nothing needs closing.
            // Once it succeeds, EndFrame sits in finally so the frame is closed even if starting
            // the render pass or setting the viewport throws.
            if (!_rayTracingSupported || _vk is null || _khrSwapchain is null)
            {
                // Fallback to the existing empty-frame path when RT pipeline extension is unavailable.
                if (!BeginFrame(true))
                {
                    return;
                }

                try
                {
                    if (!_mainRenderPassActive)
                    {
                        BeginSwapchainRenderPass(_commandBuffers![_currentFrame], _currentFrame, true);
                    }

                    SetViewport(0, 0, width, height);
                }
                finally
                {
                    EndFrame();
                }

                return;
            }

            // Without a lease nothing is rendered for this call. Once a lease is granted, the
            // innermost finally always hands it back.
            if (!TryAcquireGpuWork(GpuWorkKind.HardwareRayTracing, out GpuWorkLease gpuWorkLease))
            {
                return;
            }

            // submitCompleted covers the window from the fence reset to a successful submit; if
            // the submit fails there, nothing would ever signal the fence. commandBufferRecorded
            // together with submitSucceeded marks a buffer that was begun but never submitted,
            // which the finally block resets.
            bool submitCompleted = false;
            bool commandBufferRecorded = false;
            bool submitSucceeded = false;
            CommandBuffer commandBuffer = default;

            try
            {
                // Waiting for the previous submission keeps the command buffers, storage image and
                // scene resources rebuilt below out of GPU use. Device loss ends the frame
                // quietly, while any other non-success result throws.
                var waitFenceResult = _vk.WaitForFences(_device, 1, in _inFlightFence, true, ulong.MaxValue);
                if (ObserveDeviceResult(waitFenceResult, "wait before ray-traced frame") == Result.ErrorDeviceLost)
                {
                    return;
                }

                if (waitFenceResult != Result.Success)
                {
                    throw new Exception($"Failed waiting for RT in-flight fence: {waitFenceResult}");
                }

                // A false result abandons the frame before any scene or pipeline work is done.
                if (!ResetRecordedGraphicsCommands("reset graphics commands before ray-traced frame preparation"))
                {
                    return;
                }

                // The order matters: the scaffold is ensured first, then every OBJ mesh flushes
                // its index and vertex data, and only then are the triangle scene and the pipeline
                // with its shader binding table built. All of this runs on every call.
                EnsureRayTracingScaffoldInitialized();
                foreach (ShaderIBMesh mesh in _rtObjMeshes)
                {
                    mesh.FlushIndicesAndVerticesVuklan();
                }

                CreateRayTracingTriangleScene();
                CreateRayTracingPipelineAndSbt();

                uint imageIndex = 0;
                // The infinite timeout blocks until an image is free. The acquire signals
                // _imageAvailableSemaphore, which the submit below waits on.
                Result acquireResult = _khrSwapchain.AcquireNextImage(
                    _device,
                    _swapchain,
                    ulong.MaxValue,
                    _imageAvailableSemaphore,
                    default,
                    ref imageIndex);
                if (ObserveDeviceResult(acquireResult, "acquire RT viewport image") == Result.ErrorDeviceLost)
                {
                    return;
                }

                // With ErrorOutOfDateKhr no image was acquired, so the frame stops after asking
                // for a new swapchain. SuboptimalKhr still returns a usable image, so that frame
                // goes on and only a recreate is requested.
                if (acquireResult == Result.ErrorOutOfDateKhr)
                {
                    RequestSwapchainRecreate();
                    return;
                }
                if (acquireResult != Result.Success && acquireResult != Result.SuboptimalKhr)
                {
                    throw new Exception($"Failed to acquire RT viewport image: {acquireResult}");
                }

                if (acquireResult == Result.SuboptimalKhr)
                {
                    RequestSwapchainRecreate();
                }

                // The frame index follows the acquired image, so the command buffer and the
                // render-finished semaphore below are picked by the same index.
                _currentFrame = imageIndex;

                var cmd = _commandBuffers![imageIndex];
                commandBuffer = cmd;
                // The per-image command buffer may still hold the recording from the last time
                // this image was used, so it is cleared before a new begin.
                Result resetCmdResult = _vk.ResetCommandBuffer(cmd, 0);
                if (resetCmdResult != Result.Success)
                {
                    throw new Exception($"Failed to reset RT command buffer: {resetCmdResult}");
                }

                var beginInfo = new CommandBufferBeginInfo
                {
                    SType = StructureType.CommandBufferBeginInfo
                };
                Result beginResult = _vk.BeginCommandBuffer(cmd, ref beginInfo);
                if (beginResult != Result.Success)
                {
                    throw new Exception($"Failed to begin RT command buffer: {beginResult}");
                }

                commandBufferRecorded = true;

                var storageImageRange = new ImageSubresourceRange
                {
                    AspectMask = ImageAspectFlags.ImageAspectColorBit,
                    BaseMipLevel = 0,
                    LevelCount = 1,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                };

                // On the first frame the storage image has no defined layout, so Undefined lets
                // its contents be discarded. After a successful submit, the flag records that the
                // end-of-frame barrier left it in General. The source access is empty because the
                // fence wait above already finished earlier GPU writes.
                var storageImageToGeneralBarrier = new ImageMemoryBarrier
                {
                    SType = StructureType.ImageMemoryBarrier,
                    OldLayout = _rtStorageImageLayoutInitialized ? ImageLayout.General : ImageLayout.Undefined,
                    NewLayout = ImageLayout.General,
                    SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    Image = _rtStorageImage,
                    SubresourceRange = storageImageRange,
                    SrcAccessMask = 0,
                    DstAccessMask = AccessFlags.AccessShaderWriteBit
                };

                _vk.CmdPipelineBarrier(
                    cmd,
                    PipelineStageFlags.TopOfPipeBit,
                    PipelineStageFlags.RayTracingShaderBitKhr,
                    0,
                    0,
                    null,
                    0,
                    null,
                    1,
                    &storageImageToGeneralBarrier);

                var swapImageRange = new ImageSubresourceRange
                {
                    AspectMask = ImageAspectFlags.ImageAspectColorBit,
                    BaseMipLevel = 0,
                    LevelCount = 1,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                };

                // The acquired image is treated as coming from PresentSrcKhr, and the barrier
                // moves it to TransferDstOptimal for the blit. The wait semaphore's TransferBit
                // stage keeps this transition from running before the image is available.
                var swapchainToTransferDst = new ImageMemoryBarrier
                {
                    SType = StructureType.ImageMemoryBarrier,
                    OldLayout = ImageLayout.PresentSrcKhr,
                    NewLayout = ImageLayout.TransferDstOptimal,
                    SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    Image = _swapchainImages![imageIndex],
                    SubresourceRange = swapImageRange,
                    SrcAccessMask = 0,
                    DstAccessMask = AccessFlags.AccessTransferWriteBit
                };

                _vk.CmdPipelineBarrier(
                    cmd,
                    PipelineStageFlags.TransferBit,
                    PipelineStageFlags.TransferBit,
                    0,
                    0,
                    null,
                    0,
                    null,
                    1,
                    &swapchainToTransferDst);

                _vk.CmdBindPipeline(cmd, PipelineBindPoint.RayTracingKhr, _rtPipeline);

                // Copying the field into a local lets its address be taken with & without pinning
                // the object that owns it.
                var rtDescriptorSet = _rtDescriptorSet;
                _vk.CmdBindDescriptorSets(
                    cmd,
                    PipelineBindPoint.RayTracingKhr,
                    _rtPipelineLayout,
                    0,
                    1,
                    &rtDescriptorSet,
                    0,
                    null);

                // The camera and material block goes only to the ray-generation stage, and its
                // size comes from the struct itself.
                var pushConstants = BuildRtCameraPushConstants(viewMatrix, projectionMatrix);
                _vk.CmdPushConstants(
                    cmd,
                    _rtPipelineLayout,
                    ShaderStageFlags.RaygenBitKhr,
                    0,
                    (uint)sizeof(RtCameraPushConstants),
                    &pushConstants);

                // The shader binding table regions are copied to locals for the same reason:
                // CmdTraceRays takes pointers to them.
                var raygenRegion = _rtSbtRaygenRegion;
                var missRegion = _rtSbtMissRegion;
                var hitRegion = _rtSbtHitRegion;
                var callableRegion = _rtSbtCallableRegion;

                // Launches one ray-generation invocation per swapchain pixel with a depth of 1.
                // For example, a 1920 by 1080 extent gives 2,073,600 invocations writing into the
                // storage image.
                _khrRayTracingPipeline.CmdTraceRays(
                    cmd,
                    &raygenRegion,
                    &missRegion,
                    &hitRegion,
                    &callableRegion,
                    _swapchainExtent.Width,
                    _swapchainExtent.Height,
                    1);

                // Makes the shader writes visible to the transfer read and puts the image into the
                // layout the blit source needs.
                var storageImageToTransferSrc = new ImageMemoryBarrier
                {
                    SType = StructureType.ImageMemoryBarrier,
                    OldLayout = ImageLayout.General,
                    NewLayout = ImageLayout.TransferSrcOptimal,
                    SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    Image = _rtStorageImage,
                    SubresourceRange = storageImageRange,
                    SrcAccessMask = AccessFlags.AccessShaderWriteBit,
                    DstAccessMask = AccessFlags.AccessTransferReadBit
                };

                _vk.CmdPipelineBarrier(
                    cmd,
                    PipelineStageFlags.RayTracingShaderBitKhr,
                    PipelineStageFlags.TransferBit,
                    0,
                    0,
                    null,
                    0,
                    null,
                    1,
                    &storageImageToTransferSrc);

                // A blit rather than a copy is used because vkCmdBlitImage converts between
                // formats. Source and destination regions are the same size, so the result is a
                // one-to-one transfer with no scaling.
                var imageBlit = new ImageBlit
                {
                    SrcSubresource = new ImageSubresourceLayers
                    {
                        AspectMask = ImageAspectFlags.ImageAspectColorBit,
                        MipLevel = 0,
                        BaseArrayLayer = 0,
                        LayerCount = 1
                    },
                    DstSubresource = new ImageSubresourceLayers
                    {
                        AspectMask = ImageAspectFlags.ImageAspectColorBit,
                        MipLevel = 0,
                        BaseArrayLayer = 0,
                        LayerCount = 1
                    }
                };
                imageBlit.SrcOffsets[0] = new Offset3D(0, 0, 0);
                // The second offset is the exclusive far corner, and z = 1 gives a single slice of
                // a 2D image.
                imageBlit.SrcOffsets[1] = new Offset3D((int)_swapchainExtent.Width, (int)_swapchainExtent.Height, 1);
                imageBlit.DstOffsets[0] = new Offset3D(0, 0, 0);
                imageBlit.DstOffsets[1] = new Offset3D((int)_swapchainExtent.Width, (int)_swapchainExtent.Height, 1);

                _vk.CmdBlitImage(
                    cmd,
                    _rtStorageImage,
                    ImageLayout.TransferSrcOptimal,
                    _swapchainImages![imageIndex],
                    ImageLayout.TransferDstOptimal,
                    1,
                    &imageBlit,
                    Filter.Linear);

                var swapchainToPresent = new ImageMemoryBarrier
                {
                    SType = StructureType.ImageMemoryBarrier,
                    OldLayout = ImageLayout.TransferDstOptimal,
                    NewLayout = ImageLayout.PresentSrcKhr,
                    SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    Image = _swapchainImages[imageIndex],
                    SubresourceRange = swapImageRange,
                    SrcAccessMask = AccessFlags.AccessTransferWriteBit,
                    DstAccessMask = 0
                };

                var storageImageToGeneralAgain = new ImageMemoryBarrier
                {
                    SType = StructureType.ImageMemoryBarrier,
                    OldLayout = ImageLayout.TransferSrcOptimal,
                    NewLayout = ImageLayout.General,
                    SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    Image = _rtStorageImage,
                    SubresourceRange = storageImageRange,
                    SrcAccessMask = AccessFlags.AccessTransferReadBit,
                    DstAccessMask = AccessFlags.AccessShaderWriteBit
                };

                // Both return transitions go in one barrier. The swapchain image goes back to
                // PresentSrcKhr for presentation. The storage image goes back to General, which is
                // the layout the next frame's first barrier assumes once the flag is set.
                var restoreBarriers = stackalloc ImageMemoryBarrier[2];
                restoreBarriers[0] = swapchainToPresent;
                restoreBarriers[1] = storageImageToGeneralAgain;

                _vk.CmdPipelineBarrier(
                    cmd,
                    PipelineStageFlags.TransferBit,
                    PipelineStageFlags.BottomOfPipeBit | PipelineStageFlags.RayTracingShaderBitKhr,
                    0,
                    0,
                    null,
                    0,
                    null,
                    2,
                    restoreBarriers);

                Result endCmdResult = _vk.EndCommandBuffer(cmd);
                if (endCmdResult != Result.Success)
                {
                    throw new Exception($"Failed to end RT command buffer: {endCmdResult}");
                }

                // Only the transfer stage waits on image availability, so the ray-tracing work can
                // run before the swapchain image is released by the presentation engine.
                var waitSemaphore = stackalloc Semaphore[1];
                waitSemaphore[0] = _imageAvailableSemaphore;
                var waitStages = stackalloc PipelineStageFlags[1];
                waitStages[0] = PipelineStageFlags.TransferBit;
                var signalSemaphore = stackalloc Semaphore[1];
                // The semaphore signalled by this submit is picked per image and is the one the
                // present call waits on.
                signalSemaphore[0] = _renderFinishedSemaphores![imageIndex];
                var commandBufferHandle = cmd;

                SubmitInfo submitInfo = new SubmitInfo
                {
                    SType = StructureType.SubmitInfo,
                    WaitSemaphoreCount = 1,
                    PWaitSemaphores = waitSemaphore,
                    PWaitDstStageMask = waitStages,
                    CommandBufferCount = 1,
                    PCommandBuffers = &commandBufferHandle,
                    SignalSemaphoreCount = 1,
                    PSignalSemaphores = signalSemaphore
                };

                // The flag is set right after the fence reset. If the submit then throws or fails,
                // the finally block re-signals the fence so the next wait does not hang.
                ResetInFlightFenceForSubmit();
                submitCompleted = true;
                Result submitResult = SubmitGraphicsQueue(submitInfo, _inFlightFence);
                if (submitResult == Result.ErrorDeviceLost)
                {
                    return;
                }

                if (submitResult != Result.Success)
                {
                    throw new Exception($"Failed to submit RT command buffer: {submitResult}");
                }

                // A successful submit means the GPU will signal the fence, so the restore is
                // disarmed. The storage image is marked as having a defined General layout only
                // now, after its barriers were really submitted.
                submitSucceeded = true;
                submitCompleted = false;
                _rtStorageImageLayoutInitialized = true;

                var swapchain = stackalloc SwapchainKHR[1];
                swapchain[0] = _swapchain;
                var imageIndexToPresent = stackalloc uint[1];
                imageIndexToPresent[0] = imageIndex;

                var presentInfo = new PresentInfoKHR
                {
                    SType = StructureType.PresentInfoKhr,
                    WaitSemaphoreCount = 1,
                    PWaitSemaphores = signalSemaphore,
                    SwapchainCount = 1,
                    PSwapchains = swapchain,
                    PImageIndices = imageIndexToPresent
                };

                // Both ErrorOutOfDateKhr and SuboptimalKhr only request a recreate here, because
                // this frame's work has already been submitted.
                Result presentResult = PresentQueue(in presentInfo);
                if (presentResult == Result.ErrorDeviceLost)
                {
                    return;
                }

                if (presentResult == Result.ErrorOutOfDateKhr || presentResult == Result.SuboptimalKhr)
                {
                    RequestSwapchainRecreate();
                }
                else if (presentResult != Result.Success)
                {
                    throw new Exception($"Failed to present RT viewport image: {presentResult}");
                }
            }
            catch (Exception) when (IsDeviceLost)
            {
                return;
            }
            finally
            {
                // Nested finally blocks make sure the command buffer reset and the lease release
                // still run even if restoring the fence throws.
                try
                {
                    if (submitCompleted && !IsDeviceLost)
                    {
                        RestoreSignaledInFlightFence();
                    }
                }
                finally
                {
                    try
                    {
                        if (commandBufferRecorded && !submitSucceeded && !IsDeviceLost)
                        {
                            _vk.ResetCommandBuffer(commandBuffer, CommandBufferResetFlags.None);
                        }
                    }
                    finally
                    {
                        ReleaseGpuWork(gpuWorkLease);
                    }
                }
            }
        }

        private void EnsureTextResourcesInitialized()
        {
            IwAssert.Fails();
        }

        private void EnsureHdriResourcesInitialized()
        {
        }

        /// <summary>
        /// The fixed statement pins the array so the pointer stays valid for the create call.
        /// CodeSize is a byte count, and Vulkan requires SPIR-V to be whole 32-bit words, so the
        /// length must be a multiple of 4.
        /// </summary>
        private unsafe ShaderModule CreateShaderModule(byte[] code)
        {
            fixed (byte* pCode = code)
            {
                var createInfo = new ShaderModuleCreateInfo
                {
                    SType = StructureType.ShaderModuleCreateInfo,
                    CodeSize = (nuint)code.Length,
                    PCode = (uint*)pCode
                };

                var result = _vk.CreateShaderModule(_device, in createInfo, null, out var module);
                if (result != Result.Success)
                {
                    throw new Exception($"Failed to create shader module: {result}");
                }

                return module;
            }
        }

        private static byte[] LoadSpirv(string relativePath)
        {
            return VulkanPipeline.LoadSpirv(relativePath, true);
        }

        /// <summary>
        /// Compiles only when the GLSL source is strictly newer than the SPIR-V file. A missing
        /// SPIR-V file counts as DateTime.MinValue, so it is always built; equal timestamps skip
        /// the build. Every failure, including exceptions, is ignored, so later loading uses
        /// whatever SPIR-V file already exists.
        /// </summary>
        public static void TryCompileShaderIfNeeded(string baseDir, string relativeSpvPath, string fullSpvPath)
        {
            try
            {
                if (!TryGetShaderSourceAndStage(baseDir, relativeSpvPath, fullSpvPath, out string glslPath, out string stage))
                {
                    return;
                }

                var glslWriteTimeUtc = File.GetLastWriteTimeUtc(glslPath);
                var spvWriteTimeUtc = File.Exists(fullSpvPath)
                    ? File.GetLastWriteTimeUtc(fullSpvPath)
                    : DateTime.MinValue;

                if (spvWriteTimeUtc >= glslWriteTimeUtc)
                {
                    return;
                }

                if (!TryLocateGlslangValidator(out string compilerPath))
                {
                    return;
                }

                RunGlslangValidator(compilerPath, glslPath, stage, fullSpvPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Worked example: "Shaders/VulkanRT.rgen.spv" gives the file name "VulkanRT.rgen.spv", the
        /// source name "VulkanRT.rgen" and the stage "rgen". Each search root is then checked for
        /// "VulkanRT.rgen.glsl" first and then for "VulkanRT.rgen" with no extension.
        /// </summary>
        private static bool TryGetShaderSourceAndStage(string baseDir, string relativeSpvPath, string fullSpvPath,
            out string glslPath, out string stage)
        {
            glslPath = string.Empty;
            stage = string.Empty;

            if (!relativeSpvPath.EndsWith(".spv", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string fileName = Path.GetFileName(relativeSpvPath);
            // Dropping exactly four characters removes ".spv", which the EndsWith check above
            // guarantees is present.
            string sourceName = fileName.Substring(0, fileName.Length - 4);
            int lastDot = sourceName.LastIndexOf('.');
            // Rejects names with no stage suffix, such as "shader", and names ending in a dot,
            // such as "shader.".
            if (lastDot < 0 || lastDot == sourceName.Length - 1)
            {
                return false;
            }

            string stageToken = sourceName.Substring(lastDot + 1).ToLowerInvariant();
            // Only these six stage names are accepted. Any other suffix returns false, so no
            // compile is attempted for it.
            if (stageToken is "vert" or "frag" or "geom" or "rgen" or "rmiss" or "rchit")
            {
                stage = stageToken;
            }
            else
            {
                return false;
            }

            List<string> candidates = new();

            // Search roots in priority order: a Shaders folder three levels above baseDir, the
            // Shaders folder under baseDir, and the SPIR-V output directory. Distinct with a
            // case-insensitive comparer skips repeated roots, and the first match wins.
            string workspaceShaders = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Shaders"));
            candidates.Add(workspaceShaders);

            string localShaders = Path.Combine(baseDir, "Shaders");
            candidates.Add(localShaders);

            // GetDirectoryName returns null for a root path, and baseDir is used in that case.
            string spvDir = Path.GetDirectoryName(fullSpvPath) ?? baseDir;
            candidates.Add(spvDir);

            foreach (string root in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string extensionlessPath = Path.Combine(root, sourceName);
                string candidateWithGlsl = extensionlessPath + ".glsl";
                if (File.Exists(candidateWithGlsl))
                {
                    glslPath = candidateWithGlsl;
                    return true;
                }

                if (File.Exists(extensionlessPath))
                {
                    glslPath = extensionlessPath;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The compiler under the VULKAN_SDK environment variable's Bin folder is tried first, then
        /// one fixed path. If neither exists, the method returns false with an empty path.
        /// </summary>
        private static bool TryLocateGlslangValidator(out string compilerPath)
        {
            string? vulkanSdk = Environment.GetEnvironmentVariable("VULKAN_SDK");
            if (!string.IsNullOrWhiteSpace(vulkanSdk))
            {
                string sdkCandidate = Path.Combine(vulkanSdk, "Bin", "glslangValidator.exe");
                if (File.Exists(sdkCandidate))
                {
                    compilerPath = sdkCandidate;
                    return true;
                }
            }

            const string fallbackSdkPath = @"D:\\VulkanSDK\\bin\\glslangValidator.exe";
            if (File.Exists(fallbackSdkPath))
            {
                compilerPath = fallbackSdkPath;
                return true;
            }

            compilerPath = string.Empty;
            return false;
        }

        /// <summary>
        /// Runs the compiler with -V for Vulkan SPIR-V, a vulkan1.2 target environment, the stage
        /// given by -S, and the output path given by -o. It returns true only if the exit code is
        /// zero and the output file exists; a failure to start or any exception returns false.
        /// </summary>
        private static bool RunGlslangValidator(string compilerPath, string glslPath, string stage, string outputSpvPath)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = compilerPath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                psi.ArgumentList.Add("-V");
                psi.ArgumentList.Add("--target-env");
                psi.ArgumentList.Add("vulkan1.2");
                psi.ArgumentList.Add("-S");
                psi.ArgumentList.Add(stage);
                psi.ArgumentList.Add("-o");
                psi.ArgumentList.Add(outputSpvPath);
                psi.ArgumentList.Add(glslPath);

                using var process = Process.Start(psi);
                if (process is null)
                {
                    return false;
                }

                // Reading stderr asynchronously while stdout is read synchronously drains both
                // pipes at once, so a child that fills one pipe cannot block while the other is
                // being read.
                var stderrTask = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                string stderr = stderrTask.Result;
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    return false;
                }

                return File.Exists(outputSpvPath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The shader paths are relative and include a stage suffix before ".spv", which matches
        /// the pattern TryGetShaderSourceAndStage parses.
        /// </summary>
        private byte[] GetDefaultVertexShaderSPIRV()
        {
            return LoadSpirv(Path.Combine("Shaders", "VulkanTriangle.vert.spv"));
        }

        private byte[] GetDefaultFragmentShaderSPIRV()
        {
            return LoadSpirv(Path.Combine("Shaders", "VulkanTriangle.frag.spv"));
        }

        private byte[] GetRayGenShaderSPIRV()
        {
            return LoadSpirv(Path.Combine("Shaders", "VulkanRT.rgen.spv"));
        }

        private byte[] GetRayMissShaderSPIRV()
        {
            return LoadSpirv(Path.Combine("Shaders", "VulkanRT.rmiss.spv"));
        }

        private byte[] GetRayClosestHitShaderSPIRV()
        {
            return LoadSpirv(Path.Combine("Shaders", "VulkanRT.rchit.spv"));
        }

        public void GetRtSphereMaterial(out float r, out float g, out float b, out float reflectivity, out float transparency)
        {
            r = _rtSphereColorR;
            g = _rtSphereColorG;
            b = _rtSphereColorB;
            reflectivity = _rtSphereReflectivity;
            transparency = _rtSphereTransparency;
        }

        /// <summary>
        /// Each component is clamped to 0 to 1, so 1.5 becomes 1 and -0.2 becomes 0. The stored
        /// values are read by BuildRtCameraPushConstants on the next ray-traced frame.
        /// </summary>
        public void SetRtSphereMaterial(float r, float g, float b, float reflectivity, float transparency)
        {
            _rtSphereColorR = Math.Clamp(r, 0f, 1f);
            _rtSphereColorG = Math.Clamp(g, 0f, 1f);
            _rtSphereColorB = Math.Clamp(b, 0f, 1f);
            _rtSphereReflectivity = Math.Clamp(reflectivity, 0f, 1f);
            _rtSphereTransparency = Math.Clamp(transparency, 0f, 1f);
        }

        public void GetRtGroundMaterial(out float r, out float g, out float b, out float reflectivity)
        {
            r = _rtGroundColorR;
            g = _rtGroundColorG;
            b = _rtGroundColorB;
            reflectivity = _rtGroundReflectivity;
        }

        /// <summary>
        /// Same 0 to 1 clamp as the sphere setter. These fields reach the shader as the ground
        /// colour and ground reflectivity.
        /// </summary>
        public void SetRtGroundMaterial(float r, float g, float b, float reflectivity)
        {
            _rtGroundColorR = Math.Clamp(r, 0f, 1f);
            _rtGroundColorG = Math.Clamp(g, 0f, 1f);
            _rtGroundColorB = Math.Clamp(b, 0f, 1f);
            _rtGroundReflectivity = Math.Clamp(reflectivity, 0f, 1f);
        }

        public void GetRtGroundChecker(out float cellSize, out float c0r, out float c0g, out float c0b,
            out float c1r, out float c1g, out float c1b, out float shadowStrength)
        {
            cellSize = _rtCheckerSize;
            c0r = _rtCheckerColor0R;
            c0g = _rtCheckerColor0G;
            c0b = _rtCheckerColor0B;
            c1r = _rtCheckerColor1R;
            c1g = _rtCheckerColor1G;
            c1b = _rtCheckerColor1B;
            shadowStrength = _rtGroundShadowStrength;
        }

        public void SetRtGroundChecker(float cellSize, float c0r, float c0g, float c0b,
            float c1r, float c1g, float c1b, float shadowStrength)
        {
            // Cell size is kept between 0.01 and 10, so 0 becomes 0.01 and 25 becomes 10. The
            // colours and shadow strength use the usual 0 to 1 clamp.
            _rtCheckerSize = Math.Clamp(cellSize, 0.01f, 10f);
            _rtCheckerColor0R = Math.Clamp(c0r, 0f, 1f);
            _rtCheckerColor0G = Math.Clamp(c0g, 0f, 1f);
            _rtCheckerColor0B = Math.Clamp(c0b, 0f, 1f);
            _rtCheckerColor1R = Math.Clamp(c1r, 0f, 1f);
            _rtCheckerColor1G = Math.Clamp(c1g, 0f, 1f);
            _rtCheckerColor1B = Math.Clamp(c1b, 0f, 1f);
            _rtGroundShadowStrength = Math.Clamp(shadowStrength, 0f, 1f);
        }

        /// <summary>
        /// Sent to the shader as CamParamsZ, with 1 for enabled and 0 for disabled.
        /// </summary>
        public bool RtGroundEnabled
        {
            get => _rtGroundEnabled;
            set => _rtGroundEnabled = value;
        }

        public int RtWorldUpAxis
        {
            get => _rtWorldUpAxis;
            // Values 0 through 5 are kept as given; anything else, such as -1 or 6, falls back to
            // 2. The value is passed unchanged in CamParamsW.
            set => _rtWorldUpAxis = (value >= 0 && value <= 5) ? value : 2;
        }

        private RtCameraPushConstants BuildRtCameraPushConstants(float[] viewMatrix, float[] projectionMatrix)
        {
            // Defaults represent a centered camera pointing Z+ with right=X+, up=Y+.
            var push = new RtCameraPushConstants
            {
                CamPosX = 0f,
                CamPosY = 0f,
                CamPosZ = -2f,
                CamPosW = 0f,
                CamRightX = 1f,
                CamRightY = 0f,
                CamRightZ = 0f,
                CamRightW = 0f,
                CamUpX = 0f,
                CamUpY = 1f,
                CamUpZ = 0f,
                CamUpW = 0f,
                CamForwardX = 0f,
                CamForwardY = 0f,
                CamForwardZ = 1f,
                CamForwardW = (float)Math.Tan((45.0 * Math.PI) / 360.0),
                CamParamsX = 1f,
                CamParamsY = 0f,
                CamParamsZ = 0f,
                CamParamsW = _rtWorldUpAxis
            };

            // A null or short matrix returns this default block. Only its camera fields,
            // CamParamsX = 1 and the up axis are set there; the material, checker, ground flag and
            // sample count stay at the struct's zero defaults.
            if (viewMatrix is null || projectionMatrix is null || viewMatrix.Length < 16 || projectionMatrix.Length < 16)
            {
                return push;
            }

            // Row-major matrix interpretation where row0/1/2 are right/up/forward world axes.
            float r0x = viewMatrix[0], r0y = viewMatrix[4], r0z = viewMatrix[8], r0w = viewMatrix[12];
            // For i = 0, 1 and 2, each axis vector takes elements i, i+4, i+8 and i+12 of the flat
            // array. The fourth value is the translation part used for the camera position.
            float r1x = viewMatrix[1], r1y = viewMatrix[5], r1z = viewMatrix[9], r1w = viewMatrix[13];
            float r2x = viewMatrix[2], r2y = viewMatrix[6], r2z = viewMatrix[10], r2w = viewMatrix[14];

            // Camera position = -(R^T) applied to (0,0,0) worldspace translation in this convention.
            float camX = -(r0x * r0w + r1x * r1w + r2x * r2w);
            // Worked example: identity rotation with element 14 = 5 gives r2z = 1 and r2w = 5, so
            // camZ = -(1 * 5) = -5 and the camera sits at (0, 0, -5).
            float camY = -(r0y * r0w + r1y * r1w + r2y * r2w);
            float camZ = -(r0z * r0w + r1z * r1w + r2z * r2w);

            // Normalizing comes after the position is computed, so the position uses the raw,
            // unscaled matrix values, while the axes sent to the shader are unit length.
            NormalizeVector3(ref r0x, ref r0y, ref r0z);
            NormalizeVector3(ref r1x, ref r1y, ref r1z);
            NormalizeVector3(ref r2x, ref r2y, ref r2z);

            // Forward is the negated third axis, so an identity rotation gives a forward vector of
            // (0, 0, -1).
            float forwardX = -r2x;
            float forwardY = -r2y;
            float forwardZ = -r2z;

            // In a standard perspective projection, element 5 is 1 / tan(halfFovY) and element 0
            // is that value divided by the aspect ratio. For a 60 degree vertical field of view,
            // py ≈ 1.732, so tanHalfFovY ≈ 0.577. At 16:9, px ≈ 0.974, and py / px ≈ 1.778
            // recovers the aspect.
            float py = projectionMatrix[5];
            float px = projectionMatrix[0];
            float tanHalfFovY = 1f;
            float aspect = 1f;
            // The 1e-6 guards prevent division by zero; a degenerate projection leaves the
            // defaults of 1 in place.
            if (Math.Abs(py) > 1e-6f)
            {
                tanHalfFovY = 1f / py;
            }

            if (Math.Abs(px) > 1e-6f && Math.Abs(py) > 1e-6f)
            {
                aspect = py / px;
            }

            push.CamPosX = camX;
            push.CamPosY = camY;
            push.CamPosZ = camZ;
            push.CamPosW = 0f;
            push.CamRightX = r0x;
            push.CamRightY = r0y;
            push.CamRightZ = r0z;
            push.CamRightW = 0f;
            push.CamUpX = r1x;
            push.CamUpY = r1y;
            push.CamUpZ = r1z;
            push.CamUpW = 0f;
            push.CamForwardX = forwardX;
            push.CamForwardY = forwardY;
            push.CamForwardZ = forwardZ;
            push.CamForwardW = tanHalfFovY;
            push.CamParamsX = aspect;
            // The primary sample count comes from _rtPrimarySamplesPerPixel, which is not changed
            // anywhere in this class part.
            push.CamParamsY = _rtPrimarySamplesPerPixel;
            push.CamParamsZ = _rtGroundEnabled ? 1f : 0f;
            push.CamParamsW = _rtWorldUpAxis;
            push.SphereColorR = _rtSphereColorR;
            push.SphereColorG = _rtSphereColorG;
            push.SphereColorB = _rtSphereColorB;
            push.SphereReflectivity = _rtSphereReflectivity;
            // The glass colour reuses the sphere RGB, so SetRtSphereMaterial controls both colour
            // slots, and only transparency is sent separately.
            push.GlassColorR = _rtSphereColorR;
            push.GlassColorG = _rtSphereColorG;
            push.GlassColorB = _rtSphereColorB;
            push.GlassTransparency = _rtSphereTransparency;
            push.GroundColorR = _rtGroundColorR;
            push.GroundColorG = _rtGroundColorG;
            push.GroundColorB = _rtGroundColorB;
            push.GroundReflectivity = _rtGroundReflectivity;
            push.Checker0R = _rtCheckerColor0R;
            push.Checker0G = _rtCheckerColor0G;
            push.Checker0B = _rtCheckerColor0B;
            push.CheckerCellSize = _rtCheckerSize;
            push.Checker1R = _rtCheckerColor1R;
            push.Checker1G = _rtCheckerColor1G;
            push.Checker1B = _rtCheckerColor1B;
            push.CheckerShadowStrength = _rtGroundShadowStrength;

            return push;
        }

        /// <summary>
        /// A zero-length vector is left as it is to avoid dividing by zero. Example: (3, 0, 4) has
        /// a squared length of 25, so invLen = 0.2 and the result is (0.6, 0, 0.8).
        /// </summary>
        private static void NormalizeVector3(ref float x, ref float y, ref float z)
        {
            float lenSq = x * x + y * y + z * z;
            if (lenSq <= 0f)
            {
                return;
            }

            float invLen = 1f / MathF.Sqrt(lenSq);
            x *= invLen;
            y *= invLen;
            z *= invLen;
        }
    }
}
