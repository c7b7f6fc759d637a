/*
 * Computes screen-space ambient occlusion. A G-buffer pass writes position, normal, albedo and
 * reverse-Z depth, a fullscreen pass writes occlusion into one single-channel image, and two blur
 * passes ping-pong between that image and a second one. Composite or apply pipelines then draw the
 * result inside the caller's main render pass. The render and draw methods return early until
 * Initialize has run, and Resize rebuilds only what depends on size. The data flow needs
 * BeginGBufferPass, DrawSceneToGBuffer, EndGBufferPass, RenderSSAOPass, RenderBlurPass, then
 * RenderComposite or RenderApply; an optional diagnostic path copies occlusion before and after
 * blurring and logs statistics after the frame's fence.
 */
using Silk.NET.Core;
using Silk.NET.Vulkan;
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace Teltazo.OpenGL
{
    /// <summary>
    /// Owns the Vulkan handles it creates directly (samplers, render passes, framebuffers,
    /// pipelines and diagnostic buffers) and fills the shared SSAOResources object with images,
    /// views, descriptor sets and the kernel buffer. Dispose hands that object, with the device, to
    /// Resources.Cleanup.
    /// </summary>
    public class SSAOManager : IDisposable
    {
        // Vulkan objects
        private Vk? _vk;
        /// <summary>
        /// _device and _physicalDevice are captured by Initialize. _extent is set there and
        /// replaced by Resize, and it sizes every G-buffer image, occlusion image, framebuffer,
        /// render area and readback buffer.
        /// </summary>
        private Device _device;
        private PhysicalDevice _physicalDevice;
        private Extent2D _extent;

        // Resources
        public SSAOResources Resources { get; private set; }

        // Custom sampler for G-Buffer access
        private Sampler _gbufferSampler;

        // Separate sampler for noise texture (uses REPEAT address mode)
        private Sampler _noiseSampler;

        // Framebuffers
        private RenderPass _gBufferRenderPass;
        /// <summary>
        /// The occlusion and blur render passes are built from the same single-attachment
        /// description in _ssaoFormat; only the G-buffer pass has four attachments.
        /// </summary>
        private RenderPass _ssaoRenderPass;
        private RenderPass _blurRenderPass;

        /// <summary>
        /// _gBufferFramebuffer wraps the four G-buffer views, and _ssaoFramebuffer wraps the raw
        /// occlusion image that the calculation pass writes.
        /// </summary>
        private Framebuffer _gBufferFramebuffer;
        private Framebuffer _ssaoFramebuffer;
        private Framebuffer _blurFramebuffer;
        /// <summary>
        /// _blurFramebuffer receives the horizontal result in the blur image, while
        /// _blurFramebuffer2 writes the vertical result back into SSAOTexture, so after
        /// RenderBlurPass the final value lives there. Unlike the other three framebuffers,
        /// _blurFramebuffer2 is not copied into Resources, and Dispose destroys it directly.
        /// </summary>
        private Framebuffer _blurFramebuffer2;

        // Pipelines
        private Pipeline _gBufferPipeline;
        /// <summary>
        /// The G-buffer layout combines three shared descriptor set layouts with a 128-byte push
        /// range for the vertex and fragment stages. Every other layout here has exactly one set
        /// layout, created in CreateDescriptorSets.
        /// </summary>
        private PipelineLayout _gBufferPipelineLayout;

        /// <summary>
        /// The calculation layout uses the occlusion set layout with no push constants; the blur
        /// layout adds a 16-byte fragment push range for direction and radius.
        /// </summary>
        private Pipeline _ssaoPipeline;
        private PipelineLayout _ssaoPipelineLayout;

        private Pipeline _blurPipeline;
        private PipelineLayout _blurPipelineLayout;

        /// <summary>
        /// Composite and apply are built against the main renderer's render pass and sample count,
        /// not against a pass owned here, so they can only be recorded inside that pass.
        /// </summary>
        private Pipeline _compositePipeline;
        private PipelineLayout _compositePipelineLayout;

        /// <summary>
        /// Apply shares the composite descriptor set layout but gets its own pipeline layout,
        /// because only it declares a float-sized push range.
        /// </summary>
        private Pipeline _applyPipeline;
        private PipelineLayout _applyPipelineLayout;
        /// <summary>
        /// _initialized gates every recording method and turns a second Initialize into a no-op;
        /// _disposed makes Dispose do its work once.
        /// </summary>
        private bool _initialized = false;
        private bool _disposed = false;
        /// <summary>
        /// _ssaoFormat and _ssaoBytesPerPixel are changed together in SelectSsaoFormat. The byte
        /// count sizes the readback buffers and decides how LogDiagnosticRange decodes a pixel: 2
        /// bytes as a half float, 1 byte as value/255.
        /// </summary>
        private Format _ssaoFormat = Format.R16Sfloat;
        private uint _ssaoBytesPerPixel = 2;

        /// <summary>
        /// This is the sample count handed to the occlusion shader. UpdateSSAOUniformBuffer clamps
        /// it to [1, Resources.KernelSize] on every write, so 0 becomes 1, and a change takes
        /// effect at the next RenderSSAOPass.
        /// </summary>
        public int SampleCount { get; set; } = 64;

        /// <summary>
        /// There are two host-visible buffers of _diagnosticReadbackSize bytes each. The raw one
        /// receives the occlusion image before blurring, and the other receives it after both blur
        /// passes.
        /// </summary>
        private Buffer _diagnosticReadbackBuffer;
        private VulkanMemoryAllocation _diagnosticReadbackAllocation;
        private Buffer _diagnosticRawReadbackBuffer;
        private VulkanMemoryAllocation _diagnosticRawReadbackAllocation;
        private ulong _diagnosticReadbackSize;
        /// <summary>
        /// long.MinValue marks that no readback has been queued since creation or since the last
        /// DestroyDiagnosticReadbackBuffer, so the next raw copy does not wait for the interval.
        /// </summary>
        private long _lastDiagnosticReadbackMilliseconds = long.MinValue;
        /// <summary>
        /// Recording is set once the raw copy is in the command buffer and cleared when the final
        /// copy is recorded. Pending is then set until LogCompletedDiagnosticReadback consumes the
        /// data, and while either flag is set no new raw copy starts.
        /// </summary>
        private bool _diagnosticReadbackPending;
        private bool _diagnosticReadbackRecording;
        /// <summary>
        /// This is the minimum gap between readbacks, measured with Environment.TickCount64 from
        /// the moment the final copy is recorded.
        /// </summary>
        private const long DiagnosticReadbackIntervalMilliseconds = 1000;

        /// <summary>
        /// Reverse-Z: depth clears to 0 and a fragment passes when its depth is greater, so the
        /// surface kept per pixel is the one with the largest depth value. CreateGBufferPipeline
        /// hard-codes CompareOp.Greater, which must stay in step with these constants.
        /// </summary>
        private const float GBufferDepthClearValue = 0.0f;
        private const Format GBufferDepthFormat = Format.D32Sfloat;
        private const CompareOp GBufferDepthCompareOp = CompareOp.Greater;

        /// <summary>
        /// Only creates the resource holder; no Vulkan object exists until Initialize runs.
        /// </summary>
        public SSAOManager()
        {
            Resources = new SSAOResources();
        }

        /// <summary>
        /// Prefers R16Sfloat and falls back to R8Unorm. A format qualifies only if optimal tiling
        /// supports color attachment, sampling and transfer source, the last being needed by the
        /// diagnostic image-to-buffer copy. With neither format available it throws, which aborts
        /// Initialize before any resource is created.
        /// </summary>
        private void SelectSsaoFormat()
        {
            _vk!.GetPhysicalDeviceFormatProperties(_physicalDevice, Format.R16Sfloat, out var halfFeatures);
            const FormatFeatureFlags required = FormatFeatureFlags.ColorAttachmentBit | FormatFeatureFlags.SampledImageBit | FormatFeatureFlags.TransferSrcBit;
            if ((halfFeatures.OptimalTilingFeatures & required) == required)
            {
                _ssaoFormat = Format.R16Sfloat;
                _ssaoBytesPerPixel = 2;
                return;
            }
            _vk!.GetPhysicalDeviceFormatProperties(_physicalDevice, Format.R8Unorm, out var normalizedFeatures);
            if ((normalizedFeatures.OptimalTilingFeatures & required) != required)
                throw new InvalidOperationException("The Vulkan device has no SSAO format supporting color output, sampling, and diagnostic transfer readback.");
            _ssaoFormat = Format.R8Unorm;
            _ssaoBytesPerPixel = 1;
        }

        /// <summary>
        /// Initializes the SSAO resources
        /// </summary>
        public void Initialize(Vk vk, Device device, PhysicalDevice physicalDevice,
                              uint width, uint height)
        {
            // A second call returns without doing anything, even when given a different size or
            // device; Resize is the way to change the extent.
            if (_initialized) return;

            _vk = vk;
            _device = device;
            _physicalDevice = physicalDevice;
            _extent = new Extent2D { Width = width, Height = height };
            // The format must be chosen before LogFormatSupport and before the occlusion images
            // and render passes, all of which use _ssaoFormat.
            SelectSsaoFormat();
            VulkanOverlayDiagnostics.Event(
                "ssao:init:begin",
                $"SSAO_INIT_BEGIN extent={width}x{height} reverseZ=True depthFormat={GBufferDepthFormat} depthClear={GBufferDepthClearValue} depthCompare={GBufferDepthCompareOp}");

            // Order matters below. Resources.Initialize runs before CreateNoiseTexture and
            // CreateUniformBuffer, which read Resources.NoiseData and Resources.SampleKernel.
            // Samplers, image views and the kernel buffer must exist before CreateDescriptorSets
            // writes them into sets, render passes must precede framebuffers and pipelines, and
            // set layouts must precede pipeline layouts.
            LogFormatSupport();

            // Initialize SSAO data
            Resources.Initialize();

            // Create samplers
            CreateSamplers();

            // Create noise texture
            CreateNoiseTexture();

            // Create G-Buffer textures
            CreateGBufferResources();

            // Create SSAO textures
            CreateSSAOResources();

            // Create render passes
            CreateRenderPasses();

            // Create framebuffers
            CreateFramebuffers();

            // Create SSAO uniform buffer
            CreateUniformBuffer();

            // Create descriptor sets
            CreateDescriptorSets();

            // Create pipelines
            CreatePipelines();
            // Runs last and only does work when overlay diagnostics are enabled. A failure here is
            // logged and turns the readback path off instead of failing initialization.
            CreateDiagnosticReadbackBuffer();

            // Set only after every earlier step has returned, so an exception from any step leaves
            // the recording methods as no-ops.
            _initialized = true;
            VulkanOverlayDiagnostics.Event(
                "ssao:init:complete",
                $"SSAO_INIT_COMPLETE extent={width}x{height} gBufferPipeline=0x{_gBufferPipeline.Handle:X} ssaoPipeline=0x{_ssaoPipeline.Handle:X} blurPipeline=0x{_blurPipeline.Handle:X} applyPipeline=0x{_applyPipeline.Handle:X}");
        }

        /// <summary>
        /// Resizes the SSAO resources
        /// </summary>
        public void Resize(uint width, uint height)
        {
            // Ignored before Initialize. Render passes, samplers, the noise texture, the kernel
            // buffer and the descriptor pool and sets are kept, because none of their formats or
            // counts depend on size. Old objects are destroyed at once, so the GPU must no longer
            // be using them when this is called.
            if (!_initialized || _vk == null) return;

            // Update extent
            _extent = new Extent2D { Width = width, Height = height };

            // Destroy old framebuffers
            DestroyFramebuffers();

            // Destroy old G-Buffer textures
            DestroyGBufferResources();

            // Destroy old SSAO textures
            DestroySSAOResources();
            // The readback buffers are sized width × height × bytes per pixel, so they are rebuilt
            // as well. Destroying them also clears any pending or half-recorded readback, so data
            // at the old size is never logged.
            DestroyDiagnosticReadbackBuffer();

            // Recreate resources with new size
            CreateGBufferResources();
            // The images must exist before CreateFramebuffers wraps their views. The descriptor
            // sets are rewritten afterwards because they still hold handles to the destroyed
            // views.
            CreateSSAOResources();
            CreateFramebuffers();

            // Update descriptor sets
            UpdateDescriptorSets();
            // The kernel buffer's noise scale, width/16, is not rewritten here; the next
            // RenderSSAOPass refreshes it from the new extent.
            CreateDiagnosticReadbackBuffer();

            // Recreate pipelines (they may depend on extent)
            DestroyPipelines();
            // Viewport and scissor are dynamic state in every pipeline built here, so the new
            // extent reaches drawing only through the command buffer; at creation it appears only
            // in the logged diagnostic viewport.
            CreatePipelines();
        }

        /// <summary>
        /// Begins the G-Buffer render pass
        /// </summary>
        public unsafe void BeginGBufferPass(CommandBuffer commandBuffer)
        {
            if (!_initialized || _vk == null) return;

            // There is one clear value per attachment, in framebuffer order. Position and normal
            // clear to zero, albedo to light gray with alpha 1, and depth to 0, so any drawn
            // fragment with depth above 0 passes the Greater test.
            var clearValues = stackalloc ClearValue[4];
            clearValues[0].Color = new ClearColorValue(0.0f, 0.0f, 0.0f, 0.0f); // Position
            clearValues[1].Color = new ClearColorValue(0.0f, 0.0f, 0.0f, 0.0f); // Normal
            clearValues[2].Color = new ClearColorValue(0.7f, 0.7f, 0.7f, 1.0f); // Albedo
            clearValues[3].DepthStencil = new ClearDepthStencilValue(GBufferDepthClearValue, 0); // Depth, reverse-Z

            var renderPassInfo = new RenderPassBeginInfo
            {
                SType = StructureType.RenderPassBeginInfo,
                RenderPass = _gBufferRenderPass,
                Framebuffer = _gBufferFramebuffer,
                RenderArea = new Rect2D { Offset = new Offset2D { X = 0, Y = 0 }, Extent = _extent },
                ClearValueCount = 4,
                PClearValues = clearValues
            };

            // Inline contents means draws are recorded directly into this command buffer.
            // DrawSceneToGBuffer binds the pipeline again and also binds descriptors and vertex
            // data, so it must be called before EndGBufferPass.
            _vk.CmdBeginRenderPass(commandBuffer, &renderPassInfo, SubpassContents.Inline);
            _vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, _gBufferPipeline);
        }

        /// <summary>
        /// Ends the G-Buffer render pass
        /// </summary>
        public void EndGBufferPass(CommandBuffer commandBuffer)
        {
            if (!_initialized || _vk == null) return;

            // Ending the pass applies the attachments' final layouts. The color images become
            // shader-read-only and depth becomes depth-stencil read-only, which are the layouts
            // the occlusion descriptor set declares.
            _vk.CmdEndRenderPass(commandBuffer);
        }

        /// <summary>
        /// Draws scene geometry to the G-Buffer.
        /// This method traverses the scene graph and draws all visible geometry
        /// </summary>
        public unsafe int DrawSceneToGBuffer(CommandBuffer commandBuffer, IEnumerable<ShaderIBMesh> sceneDrawables)
        {
            // Returns the number of indexed draws issued. 0 means either the manager is not ready
            // or no subset qualified. Must be called between BeginGBufferPass and EndGBufferPass
            // on a command buffer that is recording.
            if (!_initialized || _vk == null) return 0;

            // Projection matrix for G-Buffer (Y is flipped in Vulkan)
            var projectionMatrix = new float[16];
            // The global projection is copied so that negating element 5, the second diagonal
            // entry, leaves the shared array untouched. For example a Y scale of 1.73 becomes
            // -1.73 here.
            Array.Copy(GLSLShader.ProjectionMatrixFloat, projectionMatrix, 16);
            projectionMatrix[5] = -projectionMatrix[5];

            // Update the global per-frame descriptor with the exact SSAO projection used by the
            // immediately following G-Buffer pass.
            VulkanPipelineMaster.SetViewMatrix(GLSLShader.ViewMatrixFloat);
            VulkanPipelineMaster.SetProjectionMatrix(projectionMatrix);
            VulkanPipelineMaster.UpdateViewProjBuffer();
            var pixelSize = Graphics.GetRenderFramebufferSize();
            // Pixel size is pushed first with a primitive base of 0. Each subset later calls
            // SetPushPixelSize again with its own computed base before the push.
            VulkanPipelineMaster.SetPushPixelSize(pixelSize.Width, pixelSize.Height,
                2.0f, 0.0f);

            // The shared global set is bound at set 0, matching the first layout in
            // CreateGBufferPipeline. If that set has not been created, the method throws before
            // any draw is recorded.
            DescriptorSet globalDescriptorSet = VulkanPipelineMaster.SharedGlobalDescriptorSet ??
                throw new InvalidOperationException("Shared Vulkan descriptor resources have not been initialized.");
            DescriptorSet* descriptorSets = stackalloc DescriptorSet[1]
            {
                globalDescriptorSet
            };
            Graphics.Vulkan._vk!.CmdBindDescriptorSets(commandBuffer, PipelineBindPoint.Graphics, _gBufferPipelineLayout,
                0, 1, descriptorSets, 0, null);
            _vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, _gBufferPipeline);

            // Match Graphics.DrawAllIBMeshes(): the first pass uses primitive base 0
            // (triangles), then each geometry instance resets to 0 for triangles and lines
            // while only point vertices advance the point base on later instances.
            int directDrawCount = 0;
            ulong directIndexCount = 0;
            // These counters only feed the SSAO_GBUFFER status line. surfaceMeshCount counts every
            // enumerated mesh, including meshes skipped afterwards.
            int surfaceMeshCount = 0;
            int skippedNonSurfaceMeshes = 0;
            int skippedNonOpaqueSubsets = 0;
            int missingBufferMeshes = 0;

            // sceneDrawables is enumerated once. Each mesh must pass RasterSsaoGeometry.IsSurface
            // and then have a vertex buffer and an index buffer with nonzero handles; otherwise it
            // is counted as missing, reported through IwAssert.Fails and skipped.
            foreach (var mesh in sceneDrawables)
            {
                surfaceMeshCount++;
                if (!RasterSsaoGeometry.IsSurface(mesh))
                {
                    skippedNonSurfaceMeshes++;
                    continue;
                }
                var vb = mesh.VBMesh;
                if (vb is null || vb.VulkanVBO is null || mesh.VulkanIBO is null)
                {
                    missingBufferMeshes++;
                    IwAssert.Fails();
                    continue;
                }

                var vbo = vb.VulkanVBO.Buffer;
                var ibo = mesh.VulkanIBO.Buffer;
                if (vbo.Handle == 0 || ibo.Handle == 0)
                {
                    missingBufferMeshes++;
                    IwAssert.Fails();
                    continue;
                }

                ulong offset = 0;
                // The vertex buffer goes to binding 0 at offset 0 and the indices are 32-bit.
                // Every subset draw therefore indexes into these same buffers, with its StartIndex
                // as first index and a vertex offset of 0.
                _vk.CmdBindVertexBuffers(commandBuffer, 0, 1, &vbo, &offset);
                _vk.CmdBindIndexBuffer(commandBuffer, ibo, 0, IndexType.Uint32);

                // Instance -1 draws the mesh with its own object-to-world transform. Instances 0
                // to Size-1 draw it again with ObjectToWorldTransform multiplied by each instance
                // matrix, so a mesh with 2 instance matrices is drawn 3 times, and an empty list
                // still gives the one base draw.
                for (int instance = -1; instance < mesh.InstanceMatrices.Size; instance++)
                {
                    uint primBase = 0u;
                    var worldTransform = mesh.ObjectToWorldTransform;
                    if (instance > -1)
                    {
                        var instanceTransform = mesh.InstanceMatrices[instance];
                        var objectTransform = mesh.ObjectToWorldTransform;
                        var transformedArray = new float[16];
                        // Each instance gets a fresh 16-float array for the product, leaving the
                        // mesh's own transform untouched. The object transform is the first
                        // operand and the instance matrix the second.
                        GLSLShader.Matrix4x4Mult(objectTransform, instanceTransform, transformedArray);
                        worldTransform = transformedArray;
                    }

                    // The model matrix is staged once per instance and reaches the GPU inside the
                    // 128-byte push made for each subset below.
                    VulkanPipelineMaster.SetPushModelMatrix(worldTransform);

                    foreach (var subset in mesh.Subsets)
                    {
                        // Recomputed for every subset because the divisions below would otherwise
                        // pile up across subsets. The base is index count × (instance + 1): with
                        // 300 indices, instance -1 gives 0 and instance 1 gives 600, which a
                        // triangle subset divides to 200 and an edge subset to 300, while a vertex
                        // subset keeps 600.
                        primBase = (uint)(mesh.Indices.Size * (instance + 1));
                        if (!RasterSsaoGeometry.IsSubset(subset))
                        {
                            skippedNonOpaqueSubsets++;
                            continue;
                        }
                        // Subsets whose EndIndex is not above StartIndex are skipped without being
                        // counted as non-opaque.
                        int indexCount = subset.EndIndex - subset.StartIndex;
                        if (indexCount <= 0)
                            continue;

                        // Match SSBOMesh.glsl: edge and triangle topologies use PrimitiveBase only
                        // after they have been divided by their primitive width.
                        if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshEdge)
                        {
                            // The pushed primitive base is StartIndex counted in primitives.
                            // StartIndex 90 gives 45 for edges, 30 for triangles and 90 for
                            // vertices; any other mesh type keeps whatever base was pushed last.
                            primBase /= 2;
                            VulkanPipelineMaster.SetPushPrimitiveBase((uint)subset.StartIndex / 2u);
                        }
                        else if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshVertex)
                        {
                            VulkanPipelineMaster.SetPushPrimitiveBase((uint)subset.StartIndex);
                        }
                        else if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshTriangle)
                        {
                            primBase /= 3;
                            VulkanPipelineMaster.SetPushPrimitiveBase((uint)subset.StartIndex / 3u);
                        }

                        // Colors, the pixel size with the instance-scaled base, and the object ID
                        // are written into the shared _pushModelColorsID array. That array is
                        // pinned and pushed as one 128-byte block to the vertex and fragment
                        // stages, a size that must match the push range declared in
                        // CreateGBufferPipeline.
                        VulkanPipelineMaster.SetPushColors(subset.Color, subset.ColorBack);
                        VulkanPipelineMaster.SetPushPixelSize(pixelSize.Width, pixelSize.Height,
                            2.0f, primBase);
                        VulkanPipelineMaster.SetPushUniqueID((uint)subset.ObjectID);

                        fixed (float* p = VulkanPipelineMaster._pushModelColorsID)
                        {
                            _vk.CmdPushConstants(commandBuffer, _gBufferPipelineLayout, ShaderStageFlags.VertexBit |
                                ShaderStageFlags.FragmentBit, 0, 128, p);
                        }

                        // Each draw has an instance count of 1, since instances are unrolled by
                        // the loop above, each with its own model matrix push.
                        _vk.CmdDrawIndexed(commandBuffer, (uint)indexCount, 1, (uint)subset.StartIndex, 0, 0);
                        directDrawCount++;
                        directIndexCount += (uint)indexCount;
                        VulkanOverlayDiagnostics.IssuedDirect("SSAO.GBuffer", commandBuffer, _gBufferPipeline.Handle, indexed: true,
                            (uint)indexCount, 1u, (uint)subset.StartIndex);
                    }
                }
            }

            // Reported once per call even when nothing was drawn. The short key joins extent, draw
            // count, index count, mesh count and missing-buffer count.
            VulkanOverlayDiagnostics.Status(
                "SSAO_GBUFFER",
                $"{_extent.Width}x{_extent.Height}:{directDrawCount}:{directIndexCount}:{surfaceMeshCount}:{missingBufferMeshes}",
                $"extent={_extent.Width}x{_extent.Height} pipeline=0x{_gBufferPipeline.Handle:X} descriptor=0x{globalDescriptorSet.Handle:X} " +
                $"draws={directDrawCount} indices={directIndexCount} queuedMeshes={surfaceMeshCount} skippedNonSurfaceMeshes={skippedNonSurfaceMeshes} " +
                $"skippedNonOpaqueSubsets={skippedNonOpaqueSubsets} missingBuffers={missingBufferMeshes} emptyAction=skip-ao " +
                $"depthFormat={GBufferDepthFormat} depthClear={GBufferDepthClearValue} depthCompare={GBufferDepthCompareOp} reverseZ=True " +
                $"pushStages={ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit} pushBytes=128");
            return directDrawCount;
        }

        /// <summary>
        /// Renders the SSAO pass
        /// </summary>
        public unsafe void RenderSSAOPass(CommandBuffer commandBuffer, float[] projectionMatrix)
        {
            // Must run after EndGBufferPass, because this pass samples the G-buffer images in the
            // layouts that pass leaves them in.
            if (!_initialized || _vk == null) return;

            // Begin render pass
            var clearValue = new ClearValue();
            // Clears the raw occlusion image to 1.0; the calculation pipeline's write mask covers
            // only the red channel.
            clearValue.Color = new ClearColorValue(1, 1, 1, 1);

            var renderPassInfo = new RenderPassBeginInfo
            {
                SType = StructureType.RenderPassBeginInfo,
                RenderPass = _ssaoRenderPass,
                Framebuffer = _ssaoFramebuffer,
                RenderArea = new Rect2D { Offset = new Offset2D { X = 0, Y = 0 }, Extent = _extent },
                ClearValueCount = 1,
                PClearValues = &clearValue
            };

            _vk.CmdBeginRenderPass(commandBuffer, &renderPassInfo, SubpassContents.Inline);
            _vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, _ssaoPipeline);

            // Bind descriptor set
            var descriptorSet = Resources.SSAODescriptorSet;
            // The bound set carries position, normal, depth and noise samplers at bindings 0–3 and
            // the kernel buffer at binding 4.
            _vk.CmdBindDescriptorSets(commandBuffer, PipelineBindPoint.Graphics, _ssaoPipelineLayout,
                0, 1, &descriptorSet, 0, null);

            // Update uniform buffer with current parameters
            UpdateSSAOUniformBuffer(projectionMatrix);
            // The kernel buffer was just written from the host during recording, and the GPU reads
            // whatever that single buffer holds when this command buffer executes. The logged
            // sample count is clamped the same way the buffer value is.
            VulkanOverlayDiagnostics.Status(
                "SSAO_CALCULATE",
                $"{_extent.Width}x{_extent.Height}:{Resources.Radius:R}:{Resources.Bias:R}:{SampleCount}",
                FormattableString.Invariant($"extent={_extent.Width}x{_extent.Height} pipeline=0x{_ssaoPipeline.Handle:X} descriptor=0x{Resources.SSAODescriptorSet.Handle:X} radius={Resources.Radius:R} bias={Resources.Bias:R} samples={Math.Clamp(SampleCount, 1, Resources.KernelSize)} kernelCapacity={Resources.KernelSize}"));

            // Draw fullscreen triangle
            _vk.CmdDraw(commandBuffer, 3, 1, 0, 0);
            VulkanOverlayDiagnostics.IssuedDirect("SSAO.Calculate", commandBuffer, _ssaoPipeline.Handle, indexed: false, 3);

            // After this pass ends, SSAOTexture is in shader-read-only layout and holds the
            // unblurred result. A raw diagnostic copy has to be recorded now, before
            // RenderBlurPass overwrites the image.
            _vk.CmdEndRenderPass(commandBuffer);
        }

        /// <summary>
        /// Renders the blur pass
        /// </summary>
        public unsafe void RenderBlurPass(CommandBuffer commandBuffer)
        {
            // Two fullscreen passes share one render pass and one pipeline. The horizontal pass
            // reads SSAOTexture and writes SSAOBlurTexture; the vertical pass reads
            // SSAOBlurTexture and writes back into SSAOTexture. Descriptor sets and framebuffers
            // fix that routing, so only the push constants differ between the passes.
            if (!_initialized || _vk == null) return;

            // Horizontal blur
            var clearValue = new ClearValue();
            clearValue.Color = new ClearColorValue(1, 1, 1, 1);

            // renderPassInfo is reused for the vertical pass with only its framebuffer swapped.
            // This works because both framebuffers use the same render pass, extent and single
            // clear value.
            var renderPassInfo = new RenderPassBeginInfo
            {
                SType = StructureType.RenderPassBeginInfo,
                RenderPass = _blurRenderPass,
                Framebuffer = _blurFramebuffer,
                RenderArea = new Rect2D { Offset = new Offset2D { X = 0, Y = 0 }, Extent = _extent },
                ClearValueCount = 1,
                PClearValues = &clearValue
            };

            _vk.CmdBeginRenderPass(commandBuffer, &renderPassInfo, SubpassContents.Inline);
            _vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, _blurPipeline);

            var descriptorSet = Resources.BlurHorizontalDescriptorSet;
            _vk.CmdBindDescriptorSets(commandBuffer, PipelineBindPoint.Graphics, _blurPipelineLayout,
                0, 1, &descriptorSet, 0, null);

            // Push constants for horizontal blur (direction = 1,0)
            var pushConstants = new Vector4(1.0f, 0.0f, Resources.Radius, 0.0f);
            // The push block holds the direction in x and y, Resources.Radius in z and 0 in w.
            // That is 16 bytes for the fragment stage, as the blur layout declares.
            _vk.CmdPushConstants(commandBuffer, _blurPipelineLayout, ShaderStageFlags.FragmentBit,
                0, (uint)sizeof(Vector4), &pushConstants);

            _vk.CmdDraw(commandBuffer, 3, 1, 0, 0);
            VulkanOverlayDiagnostics.IssuedDirect("SSAO.BlurHorizontal", commandBuffer, _blurPipeline.Handle, indexed: false, 3);
            _vk.CmdEndRenderPass(commandBuffer);
            // The single-color render pass has no subpass dependencies, so explicit barriers order
            // the two passes. The blur image's color writes must be visible to the vertical pass's
            // fragment reads, and the horizontal pass's reads of SSAOTexture must finish before
            // the vertical pass writes it. Neither barrier changes layout, because each pass
            // already ends in shader-read-only.
            BarrierColorAttachmentForShaderRead(commandBuffer, Resources.SSAOBlurTexture);
            BarrierShaderReadForColorAttachmentWrite(commandBuffer, Resources.SSAOTexture);

            // Vertical blur
            renderPassInfo.Framebuffer = _blurFramebuffer2;
            _vk.CmdBeginRenderPass(commandBuffer, &renderPassInfo, SubpassContents.Inline);
            _vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, _blurPipeline);

            descriptorSet = Resources.BlurVerticalDescriptorSet;
            _vk.CmdBindDescriptorSets(commandBuffer, PipelineBindPoint.Graphics, _blurPipelineLayout,
                0, 1, &descriptorSet, 0, null);

            // Push constants for vertical blur (direction = 0,1)
            pushConstants = new Vector4(0.0f, 1.0f, Resources.Radius, 0.0f);
            _vk.CmdPushConstants(commandBuffer, _blurPipelineLayout, ShaderStageFlags.FragmentBit,
                0, (uint)sizeof(Vector4), &pushConstants);

            _vk.CmdDraw(commandBuffer, 3, 1, 0, 0);
            VulkanOverlayDiagnostics.IssuedDirect("SSAO.BlurVertical", commandBuffer, _blurPipeline.Handle, indexed: false, 3);
            _vk.CmdEndRenderPass(commandBuffer);
            VulkanOverlayDiagnostics.Status(
                "SSAO_BLUR",
                $"{Resources.BlurHorizontalDescriptorSet.Handle:X}:{Resources.BlurVerticalDescriptorSet.Handle:X}",
                $"horizontalDescriptor=0x{Resources.BlurHorizontalDescriptorSet.Handle:X} verticalDescriptor=0x{Resources.BlurVerticalDescriptorSet.Handle:X} " +
                $"horizontalTarget=0x{Resources.SSAOBlurTexture.Handle:X} verticalTarget=0x{Resources.SSAOTexture.Handle:X} radius={Resources.Radius:R} " +
                $"pushStages={ShaderStageFlags.FragmentBit} pushBytes={sizeof(Vector4)} barriers=horizontalWrite>verticalRead,rawRead>verticalWrite");
        }

        /// <summary>
        /// Composites SSAO with scene color
        /// </summary>
        public unsafe void RenderComposite(CommandBuffer commandBuffer)
        {
            // Records no render pass of its own. It must be called inside the main render pass the
            // composite pipeline was built for, after RenderBlurPass, and it draws a 3-vertex
            // triangle sampling albedo and final occlusion through the composite set.
            if (!_initialized || _vk == null) return;

            _vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, _compositePipeline);

            var descriptorSet = Resources.CompositeDescriptorSet;
            _vk.CmdBindDescriptorSets(commandBuffer, PipelineBindPoint.Graphics, _compositePipelineLayout,
                0, 1, &descriptorSet, 0, null);

            _vk.CmdDraw(commandBuffer, 3, 1, 0, 0);
            VulkanOverlayDiagnostics.IssuedDirect("SSAO.Composite", commandBuffer, _compositePipeline.Handle, indexed: false, 3);
        }

        /// <summary>
        /// Applies only the completed occlusion texture to the already-rendered scene color.
        /// </summary>
        public unsafe void RenderApply(CommandBuffer commandBuffer, float strength)
        {
            // Like RenderComposite, this must run inside the main render pass. It reuses the
            // composite set, and the pipeline's blend multiplies the existing color by the shader
            // output while keeping the destination alpha.
            if (!_initialized || _vk == null) return;

            _vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, _applyPipeline);
            var descriptorSet = Resources.CompositeDescriptorSet;
            _vk.CmdBindDescriptorSets(commandBuffer, PipelineBindPoint.Graphics, _applyPipelineLayout,
                0, 1, &descriptorSet, 0, null);
            // A local copy gives the push call an address. The 4 bytes pushed match the
            // float-sized fragment range of the apply layout.
            float uniformStrength = strength;
            VulkanOverlayDiagnostics.Status(
                "SSAO_APPLY",
                $"{_extent.Width}x{_extent.Height}:{strength:R}",
                FormattableString.Invariant($"extent={_extent.Width}x{_extent.Height} pipeline=0x{_applyPipeline.Handle:X} descriptor=0x{descriptorSet.Handle:X} pushStages={ShaderStageFlags.FragmentBit} pushBytes={sizeof(float)} strength={strength:R}"));
            _vk.CmdPushConstants(commandBuffer, _applyPipelineLayout, ShaderStageFlags.FragmentBit,
                0, sizeof(float), &uniformStrength);
            _vk.CmdDraw(commandBuffer, 3, 1, 0, 0);
            VulkanOverlayDiagnostics.IssuedDirect("SSAO.Apply", commandBuffer, _applyPipeline.Handle, indexed: false, 3);
        }

        /// <summary>
        /// Publishes a buffered SSAO readback captured earlier in this frame. Called only after vkWaitForFences.
        /// </summary>
        public void LogCompletedDiagnosticReadback()
        {
            // Does nothing unless a final copy was recorded since the last call and both buffers
            // still exist. The flag is cleared before logging, so each readback is logged at most
            // once, even when mapping fails below.
            if (!_diagnosticReadbackPending || _vk == null || !_diagnosticRawReadbackAllocation.IsValid ||
                !_diagnosticReadbackAllocation.IsValid || _diagnosticReadbackSize == 0) return;
            _diagnosticReadbackPending = false;
            // The raw statistics are logged before the blurred ones, so the two entries for the
            // same frame sit next to each other.
            LogDiagnosticRange("SSAO_CALCULATE_RANGE", "calculate-before-blur", _diagnosticRawReadbackAllocation);
            LogDiagnosticRange("SSAO_OUTPUT_RANGE", "after-bilateral-blur", _diagnosticReadbackAllocation);
        }

        /// <summary>
        /// Maps the buffer only when it is not already persistently mapped, and unmaps in finally
        /// only if it did the mapping, so a persistent mapping is left in place.
        /// </summary>
        private unsafe void LogDiagnosticRange(string eventName, string stage, VulkanMemoryAllocation allocation)
        {
            void* mapped = null;
            bool needsUnmap = false;
            try
            {
                if (allocation.IsMapped) mapped = allocation.MappedPointer;
                else
                {
                    var result = _vk!.MapMemory(_device, allocation.Memory, allocation.Offset, _diagnosticReadbackSize, 0, &mapped);
                    if (result != Result.Success || mapped == null)
                    {
                        VulkanOverlayDiagnostics.Status(eventName, $"{stage}:map:{result}", $"stage={stage} result=map-failed mapResult={result} bytes={_diagnosticReadbackSize}");
                        return;
                    }
                    needsUnmap = true;
                }
                // The buffer holds width × height pixels packed tightly: 1920×1080 at 2 bytes is
                // 4,147,200 bytes, or 2,073,600 pixels. The checked cast throws on overflow
                // instead of wrapping.
                int pixelCount = checked((int)(_diagnosticReadbackSize / _ssaoBytesPerPixel));
                // min starts at 1 and max at 0, so with zero pixels the log shows min 1, max 0 and
                // mean 0.
                double min = 1.0, max = 0.0, sum = 0.0;
                int black = 0, white = 0, nearWhite = 0, mediumPixels = 0, darkPixels = 0;
                var data = (byte*)mapped;
                for (int index = 0; index < pixelCount; index++)
                {
                    // R16Sfloat pixels are rebuilt as IEEE half floats from their raw bits, and
                    // R8Unorm pixels as byte/255, so a byte of 128 reads as about 0.502.
                    double normalized = _ssaoFormat == Format.R16Sfloat
                        ? (double)BitConverter.UInt16BitsToHalf(*((ushort*)data + index))
                        : data[index] / 255.0;
                    // NaN and infinities count as 1, then every value is clamped to [0,1], so a
                    // half value of 1.2 is counted as 1.
                    if (!double.IsFinite(normalized)) normalized = 1.0;
                    normalized = Math.Clamp(normalized, 0.0, 1.0);
                    min = Math.Min(min, normalized);
                    max = Math.Max(max, normalized);
                    sum += normalized;
                    // black is tallied on its own, so a pixel at 0 is also counted in darkPixels.
                    // The else chain puts each pixel in exactly one of white (≥0.9995), nearWhite
                    // (≥0.98), medium (≥0.90) or dark; for example 0.95 is medium and 0.5 is dark.
                    if (normalized <= 0.0005) black++;
                    if (normalized >= 0.9995) white++;
                    else if (normalized >= 0.98) nearWhite++;
                    else if (normalized >= 0.90) mediumPixels++;
                    else darkPixels++;
                }
                double mean = pixelCount == 0 ? 0.0 : sum / pixelCount;
                // nonWhitePixels is derived as total minus white, so it includes near-white,
                // medium and dark pixels.
                VulkanOverlayDiagnostics.Status(
                    eventName,
                    $"{stage}:{min:F6}:{max:F6}:{mean:F6}",
                    FormattableString.Invariant($"stage={stage} format={_ssaoFormat} extent={_extent.Width}x{_extent.Height} min={min:F6} max={max:F6} mean={mean:F6} blackPixels={black} whitePixels={white} nearWhitePixels={nearWhite} mediumPixels={mediumPixels} darkPixels={darkPixels} nonWhitePixels={pixelCount - white} pixels={pixelCount}"));
            }
            finally
            {
                if (needsUnmap) _vk!.UnmapMemory(_device, allocation.Memory);
            }
        }

        /// <summary>
        /// Copies this frame's pre-blur SSAO target into host-visible memory and returns true only when
        /// the fixed once-per-second diagnostic interval has elapsed.
        /// </summary>
        public bool TryRecordRawDiagnosticReadback(CommandBuffer commandBuffer)
        {
            // Returns false without recording anything when diagnostics are off, the buffers do
            // not exist, or an earlier readback is still being recorded or waiting to be logged.
            if (!VulkanOverlayDiagnostics.Enabled || _vk is null || _diagnosticRawReadbackBuffer.Handle == 0 ||
                _diagnosticReadbackPending || _diagnosticReadbackRecording) return false;
            long now = Environment.TickCount64;
            // Declines within 1000 ms of the last final copy; for example a final copy recorded at
            // 5000 ms blocks raw copies until 6000 ms.
            if (_lastDiagnosticReadbackMilliseconds != long.MinValue &&
                now - _lastDiagnosticReadbackMilliseconds < DiagnosticReadbackIntervalMilliseconds) return false;
            // The copy waits on fragment-shader reads before its transfer. The image must still
            // hold the calculation output, so this belongs between RenderSSAOPass and
            // RenderBlurPass.
            RecordDiagnosticImageCopy(commandBuffer, _diagnosticRawReadbackBuffer, PipelineStageFlags.FragmentShaderBit,
                AccessFlags.ShaderReadBit);
            // Set only after the copy has been recorded; TryRecordDiagnosticReadback refuses to
            // run without it.
            _diagnosticReadbackRecording = true;
            VulkanOverlayDiagnostics.Status(
                "SSAO_CALCULATE_COPY",
                $"{_extent.Width}x{_extent.Height}",
                $"queued=True stage=calculate-before-blur format={_ssaoFormat} extent={_extent.Width}x{_extent.Height} bytes={_diagnosticReadbackSize}");
            return true;
        }

        /// <summary>
        /// Copies the final blurred SSAO target into the host-visible diagnostic buffer. This copy executes after the
        /// horizontal and vertical blur passes, before the command buffer is submitted.
        /// </summary>
        public bool TryRecordDiagnosticReadback(CommandBuffer commandBuffer)
        {
            // Runs only after a raw copy was recorded, which pairs both copies in the same frame;
            // otherwise it returns false.
            if (!_diagnosticReadbackRecording || _vk is null || _diagnosticReadbackBuffer.Handle == 0) return false;
            // The source is color-attachment writes, namely the vertical blur's output into
            // SSAOTexture, so this must be recorded after RenderBlurPass.
            RecordDiagnosticImageCopy(commandBuffer, _diagnosticReadbackBuffer, PipelineStageFlags.ColorAttachmentOutputBit,
                AccessFlags.ColorAttachmentWriteBit);
            _diagnosticReadbackRecording = false;
            _diagnosticReadbackPending = true;
            // The interval timer starts when the final copy is recorded, not when its data is
            // logged.
            _lastDiagnosticReadbackMilliseconds = Environment.TickCount64;
            VulkanOverlayDiagnostics.Status(
                "SSAO_OUTPUT_COPY",
                $"{_extent.Width}x{_extent.Height}",
                $"queued=True stage=after-bilateral-blur format={_ssaoFormat} extent={_extent.Width}x{_extent.Height} bytes={_diagnosticReadbackSize}");
            return true;
        }

        /// <summary>
        /// Moves SSAOTexture from shader-read-only to transfer-source, copies mip 0, layer 0 in
        /// full into target at offset 0, then moves it back to shader-read-only with a barrier that
        /// makes fragment-shader reads wait for the transfer. Later passes and descriptor sets
        /// therefore find the layout they expect.
        /// </summary>
        private unsafe void RecordDiagnosticImageCopy(CommandBuffer commandBuffer, Buffer target,
            PipelineStageFlags sourceStage, AccessFlags sourceAccess)
        {
            var range = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1
            };
            var before = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier, OldLayout = ImageLayout.ShaderReadOnlyOptimal,
                NewLayout = ImageLayout.TransferSrcOptimal, SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored, Image = Resources.SSAOTexture, SubresourceRange = range,
                SrcAccessMask = sourceAccess, DstAccessMask = AccessFlags.TransferReadBit
            };
            _vk!.CmdPipelineBarrier(commandBuffer, sourceStage, PipelineStageFlags.TransferBit,
                0, 0, null, 0, null, 1, &before);
            // Row length and image height of 0 mean the buffer is packed tightly to the image
            // extent, which is what the width × height × bytes-per-pixel buffer size assumes.
            var region = new BufferImageCopy
            {
                BufferOffset = 0, BufferRowLength = 0, BufferImageHeight = 0,
                ImageSubresource = new ImageSubresourceLayers
                {
                    AspectMask = ImageAspectFlags.ColorBit, MipLevel = 0, BaseArrayLayer = 0, LayerCount = 1
                },
                ImageOffset = new Offset3D(0, 0, 0), ImageExtent = new Extent3D(_extent.Width, _extent.Height, 1)
            };
            _vk.CmdCopyImageToBuffer(commandBuffer, Resources.SSAOTexture, ImageLayout.TransferSrcOptimal, target, 1, &region);
            // The second barrier starts as a copy of the first, so image and range stay the same
            // and only the layouts and access masks are swapped.
            var after = before;
            after.OldLayout = ImageLayout.TransferSrcOptimal;
            after.NewLayout = ImageLayout.ShaderReadOnlyOptimal;
            after.SrcAccessMask = AccessFlags.TransferReadBit;
            after.DstAccessMask = AccessFlags.ShaderReadBit;
            _vk.CmdPipelineBarrier(commandBuffer, PipelineStageFlags.TransferBit, PipelineStageFlags.FragmentShaderBit,
                0, 0, null, 0, null, 1, &after);
        }

        /// <summary>
        /// The layout is the same before and after, so this barrier changes no image layout. It
        /// only orders color-attachment output writes before later fragment-shader reads of the
        /// same image.
        /// </summary>
        private unsafe void BarrierColorAttachmentForShaderRead(CommandBuffer commandBuffer, Image image)
        {
            var range = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1
            };
            var barrier = new ImageMemoryBarrier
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
            _vk!.CmdPipelineBarrier(commandBuffer, PipelineStageFlags.ColorAttachmentOutputBit,
                PipelineStageFlags.FragmentShaderBit, 0, 0, null, 0, null, 1, &barrier);
        }

        /// <summary>
        /// A write-after-read barrier with no layout change: fragment-shader reads of the image
        /// must finish before color-attachment output writes into it.
        /// </summary>
        private unsafe void BarrierShaderReadForColorAttachmentWrite(CommandBuffer commandBuffer, Image image)
        {
            var range = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1
            };
            var barrier = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = ImageLayout.ShaderReadOnlyOptimal,
                NewLayout = ImageLayout.ShaderReadOnlyOptimal,
                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                Image = image,
                SubresourceRange = range,
                SrcAccessMask = AccessFlags.ShaderReadBit,
                DstAccessMask = AccessFlags.ColorAttachmentWriteBit
            };
            _vk!.CmdPipelineBarrier(commandBuffer, PipelineStageFlags.FragmentShaderBit,
                PipelineStageFlags.ColorAttachmentOutputBit, 0, 0, null, 0, null, 1, &barrier);
        }

        #region Private Methods

        /// <summary>
        /// The G-buffer sampler uses nearest filtering and clamp-to-edge, so lookups past a border
        /// return the edge texel instead of wrapping, and MaxLod 0 keeps every lookup on mip 0. The
        /// same description, with only its address modes changed, then builds the noise sampler.
        /// </summary>
        private unsafe void CreateSamplers()
        {
            var samplerInfo = new SamplerCreateInfo
            {
                SType = StructureType.SamplerCreateInfo,
                MagFilter = Filter.Nearest,
                MinFilter = Filter.Nearest,
                AddressModeU = SamplerAddressMode.ClampToEdge,
                AddressModeV = SamplerAddressMode.ClampToEdge,
                AddressModeW = SamplerAddressMode.ClampToEdge,
                BorderColor = BorderColor.IntOpaqueBlack,
                UnnormalizedCoordinates = false,
                CompareEnable = false,
                MipmapMode = SamplerMipmapMode.Linear,
                MinLod = 0.0f,
                MaxLod = 0.0f,
                MipLodBias = 0.0f,
                AnisotropyEnable = false,
                MaxAnisotropy = 1.0f
            };

            // A failure throws out of Initialize and leaves _initialized false.
            var result = _vk!.CreateSampler(_device, &samplerInfo, null, out _gbufferSampler);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create G-Buffer sampler: {result}");
            }

            // Separate sampler for noise texture using REPEAT addressing and nearest filtering
            // for a small 16x16 pseudo-random noise image that repeats over the screen.
            samplerInfo.MagFilter = Filter.Nearest;
            samplerInfo.MinFilter = Filter.Nearest;
            samplerInfo.AddressModeU = SamplerAddressMode.Repeat;
            samplerInfo.AddressModeV = SamplerAddressMode.Repeat;
            samplerInfo.AddressModeW = SamplerAddressMode.Repeat;

            result = _vk.CreateSampler(_device, &samplerInfo, null, out _noiseSampler);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create noise sampler: {result}");
            }
        }

        /// <summary>
        /// Logs the optimal-tiling features of every format this class creates images in, so a
        /// device lacking a needed feature shows up in the diagnostics before creation fails. It
        /// makes no decision itself.
        /// </summary>
        private void LogFormatSupport()
        {
            if (!VulkanOverlayDiagnostics.Enabled || _vk is null) return;
            _vk.GetPhysicalDeviceFormatProperties(_physicalDevice, Format.R32G32B32A32Sfloat, out var position);
            _vk.GetPhysicalDeviceFormatProperties(_physicalDevice, Format.R16G16B16A16Sfloat, out var normal);
            _vk.GetPhysicalDeviceFormatProperties(_physicalDevice, Format.R8G8B8A8Unorm, out var albedo);
            _vk.GetPhysicalDeviceFormatProperties(_physicalDevice, GBufferDepthFormat, out var depth);
            _vk.GetPhysicalDeviceFormatProperties(_physicalDevice, _ssaoFormat, out var ssao);
            VulkanOverlayDiagnostics.Event(
                "ssao:formats",
                $"SSAO_FORMATS position={Format.R32G32B32A32Sfloat}:{position.OptimalTilingFeatures} normal={Format.R16G16B16A16Sfloat}:{normal.OptimalTilingFeatures} " +
                $"albedo={Format.R8G8B8A8Unorm}:{albedo.OptimalTilingFeatures} depth={GBufferDepthFormat}:{depth.OptimalTilingFeatures} " +
                $"occlusion={_ssaoFormat}:{ssao.OptimalTilingFeatures} samplerFilter={Filter.Nearest}");
        }

        /// <summary>
        /// Packs the first 256 vectors of Resources.NoiseData into a 16×16 RGBA32 float image,
        /// remapping each component from [-1,1] to [0,1] as x·0.5+0.5, so -1 becomes 0, 0 becomes
        /// 0.5 and 1 stays 1. Alpha is 1, and the array is 1024 floats, or 4096 bytes.
        /// </summary>
        private void CreateNoiseTexture()
        {
            // Convert noise vectors to texture format (RGBA float)
            var noiseData = new float[16 * 16 * 4];
            for (int i = 0; i < 16 * 16; i++)
            {
                var noise = Resources.NoiseData[i];
                noiseData[i * 4] = noise.X * 0.5f + 0.5f;     // R
                noiseData[i * 4 + 1] = noise.Y * 0.5f + 0.5f; // G
                noiseData[i * 4 + 2] = noise.Z * 0.5f + 0.5f; // B
                noiseData[i * 4 + 3] = 1.0f;                   // A
            }

            // Create noise texture
            CreateImage(16, 16, Format.R32G32B32A32Sfloat,
                       SampleCountFlags.Count1Bit, ImageTiling.Optimal,
                       ImageUsageFlags.SampledBit | ImageUsageFlags.TransferDstBit,
                       MemoryPropertyFlags.DeviceLocalBit,
                       out Resources.NoiseTexture, out Resources.NoiseTextureAllocation);

            // Upload noise data
            UploadImageData(noiseData, Resources.NoiseTexture, 16, 16, Format.R32G32B32A32Sfloat);

            // Create image view
            Resources.NoiseTextureView = CreateImageView(Resources.NoiseTexture, Format.R32G32B32A32Sfloat,
                ImageAspectFlags.ColorBit);
        }

        /// <summary>
        /// Creates four device-local images at the current extent: position in RGBA32 float, normal
        /// in RGBA16 float, albedo in RGBA8 unorm and depth in D32 float. The formats must match
        /// the attachment descriptions in CreateRenderPasses, and each view uses the color aspect
        /// except depth, which uses the depth aspect for sampling.
        /// </summary>
        private void CreateGBufferResources()
        {
            // Position texture
            CreateImage(_extent.Width, _extent.Height, Format.R32G32B32A32Sfloat,
                       SampleCountFlags.Count1Bit, ImageTiling.Optimal,
                       ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit,
                       MemoryPropertyFlags.DeviceLocalBit,
                       out Resources.GBufferPosition, out Resources.GBufferPositionAllocation);
            Resources.GBufferPositionView = CreateImageView(Resources.GBufferPosition, Format.R32G32B32A32Sfloat,
                ImageAspectFlags.ColorBit);

            // Normal texture
            CreateImage(_extent.Width, _extent.Height, Format.R16G16B16A16Sfloat,
                       SampleCountFlags.Count1Bit, ImageTiling.Optimal,
                       ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit,
                       MemoryPropertyFlags.DeviceLocalBit,
                       out Resources.GBufferNormal, out Resources.GBufferNormalAllocation);
            Resources.GBufferNormalView = CreateImageView(Resources.GBufferNormal, Format.R16G16B16A16Sfloat,
                ImageAspectFlags.ColorBit);

            // Albedo texture
            CreateImage(_extent.Width, _extent.Height, Format.R8G8B8A8Unorm,
                       SampleCountFlags.Count1Bit, ImageTiling.Optimal,
                       ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit,
                       MemoryPropertyFlags.DeviceLocalBit,
                       out Resources.GBufferAlbedo, out Resources.GBufferAlbedoAllocation);
            Resources.GBufferAlbedoView = CreateImageView(Resources.GBufferAlbedo, Format.R8G8B8A8Unorm,
                ImageAspectFlags.ColorBit);

            // Depth texture
            CreateImage(_extent.Width, _extent.Height, GBufferDepthFormat,
                       SampleCountFlags.Count1Bit, ImageTiling.Optimal,
                       ImageUsageFlags.DepthStencilAttachmentBit | ImageUsageFlags.SampledBit,
                       MemoryPropertyFlags.DeviceLocalBit,
                       out Resources.GBufferDepth, out Resources.GBufferDepthAllocation);
            Resources.GBufferDepthView = CreateImageView(Resources.GBufferDepth, GBufferDepthFormat,
                ImageAspectFlags.DepthBit);
        }

        /// <summary>
        /// Creates two occlusion images in _ssaoFormat. Only SSAOTexture gets transfer-source
        /// usage, because it is the image RecordDiagnosticImageCopy reads both before and after
        /// blurring.
        /// </summary>
        private void CreateSSAOResources()
        {
            // SSAO texture
            CreateImage(_extent.Width, _extent.Height, _ssaoFormat,
                       SampleCountFlags.Count1Bit, ImageTiling.Optimal,
                       ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit | ImageUsageFlags.TransferSrcBit,
                       MemoryPropertyFlags.DeviceLocalBit,
                       out Resources.SSAOTexture, out Resources.SSAOTextureAllocation);
            Resources.SSAOTextureView = CreateImageView(Resources.SSAOTexture, _ssaoFormat, ImageAspectFlags.ColorBit);

            // SSAO blur texture
            CreateImage(_extent.Width, _extent.Height, _ssaoFormat,
                       SampleCountFlags.Count1Bit, ImageTiling.Optimal,
                       ImageUsageFlags.ColorAttachmentBit | ImageUsageFlags.SampledBit,
                       MemoryPropertyFlags.DeviceLocalBit,
                       out Resources.SSAOBlurTexture, out Resources.SSAOBlurTextureAllocation);
            Resources.SSAOBlurTextureView = CreateImageView(Resources.SSAOBlurTexture, _ssaoFormat,
                ImageAspectFlags.ColorBit);
        }

        private void CreateDiagnosticReadbackBuffer()
        {
            // Skipped when diagnostics are off or either extent axis is zero. The buffer handles
            // then stay at zero, so both Try methods return false.
            if (!VulkanOverlayDiagnostics.Enabled || _extent.Width == 0 || _extent.Height == 0) return;
            try
            {
                // The size is computed in 64 bits as width × height × bytes per pixel; 2560×1440
                // at 2 bytes is 7,372,800 bytes per buffer.
                _diagnosticReadbackSize = checked(_extent.Width * (ulong)_extent.Height * _ssaoBytesPerPixel);
                Graphics.Vulkan.CreateBuffer(_diagnosticReadbackSize, BufferUsageFlags.TransferDstBit,
                    MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit,
                    out _diagnosticRawReadbackBuffer, out _diagnosticRawReadbackAllocation);
                Graphics.Vulkan.CreateBuffer(_diagnosticReadbackSize, BufferUsageFlags.TransferDstBit,
                    MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit,
                    out _diagnosticReadbackBuffer, out _diagnosticReadbackAllocation);
                VulkanOverlayDiagnostics.Event(
                    "ssao:readback:created",
                    $"SSAO_READBACK_CREATED format={_ssaoFormat} extent={_extent.Width}x{_extent.Height} bytesPerPixel={_ssaoBytesPerPixel} bytesPerStage={_diagnosticReadbackSize} " +
                    $"rawBuffer=0x{_diagnosticRawReadbackBuffer.Handle:X} finalBuffer=0x{_diagnosticReadbackBuffer.Handle:X}");
            }
            catch (Exception exception)
            {
                // A partial creation is undone and the failure logged. The exception is swallowed,
                // so SSAO keeps running without readback.
                DestroyDiagnosticReadbackBuffer();
                VulkanOverlayDiagnostics.Status("SSAO_READBACK_CREATE_FAILED",
                    exception.GetType().FullName ?? exception.GetType().Name,
                    $"error={exception}");
            }
        }

        /// <summary>
        /// Also works when nothing was created: each handle and allocation is checked before
        /// release, then everything is reset to default, the size to 0 and the interval timer to
        /// its unset value.
        /// </summary>
        private unsafe void DestroyDiagnosticReadbackBuffer()
        {
            // The flags are cleared first so that no logging or second copy refers to buffers that
            // are about to be destroyed.
            _diagnosticReadbackPending = false;
            _diagnosticReadbackRecording = false;
            if (_vk is not null && _diagnosticRawReadbackBuffer.Handle != 0)
            {
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, _diagnosticRawReadbackBuffer, null);
            }
            if (_diagnosticRawReadbackAllocation.IsValid) Graphics.Vulkan.FreeBufferAllocation(_diagnosticRawReadbackAllocation);
            if (_vk is not null && _diagnosticReadbackBuffer.Handle != 0)
            {
                VulkanFrameCallCounters.NoteDestroyBuffer();
                _vk.DestroyBuffer(_device, _diagnosticReadbackBuffer, null);
            }
            if (_diagnosticReadbackAllocation.IsValid) Graphics.Vulkan.FreeBufferAllocation(_diagnosticReadbackAllocation);
            _diagnosticRawReadbackBuffer = default;
            _diagnosticRawReadbackAllocation = default;
            _diagnosticReadbackBuffer = default;
            _diagnosticReadbackAllocation = default;
            _diagnosticReadbackSize = 0;
            _lastDiagnosticReadbackMilliseconds = long.MinValue;
        }

        /// <summary>
        /// Does nothing when Initialize never set _vk, and _disposed makes later calls return.
        /// Pipelines, readback buffers, samplers and the second blur framebuffer are destroyed
        /// here, and everything stored in Resources goes to Resources.Cleanup with the device. The
        /// GPU must have finished with these objects before this is called.
        /// </summary>
        public unsafe void Dispose()
        {
            if (_disposed || _vk == null) return;

            // Destroy pipelines
            DestroyPipelines();
            DestroyDiagnosticReadbackBuffer();

            // Destroy samplers
            if (_gbufferSampler.Handle != 0)
            {
                _vk.DestroySampler(_device, _gbufferSampler, null);
            }

            if (_noiseSampler.Handle != 0)
            {
                _vk.DestroySampler(_device, _noiseSampler, null);
            }

            // Destroy additional blur framebuffer
            if (_blurFramebuffer2.Handle != 0)
            {
                _vk.DestroyFramebuffer(_device, _blurFramebuffer2, null);
            }

            // Cleanup resources
            Resources.Cleanup(_vk, _device);

            _disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Forwards to Graphics.Vulkan.CreateImage. The allocation it returns is released through
        /// Graphics.Vulkan.FreeImageAllocation in the destroy methods.
        /// </summary>
        private void CreateImage(uint width, uint height, Format format, SampleCountFlags samples,
                                ImageTiling tiling, ImageUsageFlags usage, MemoryPropertyFlags properties,
                                out Image image, out VulkanMemoryAllocation allocation)
        {
            Graphics.Vulkan.CreateImage(width, height, format, samples, tiling, usage, properties, out image, out allocation);
        }

        private ImageView CreateImageView(Image image, Format format, ImageAspectFlags aspectFlags)
        {
            return Graphics.Vulkan.CreateImageView(image, format, aspectFlags);
        }

        /// <summary>
        /// Stages the floats through a temporary host-visible, coherent buffer sized at length × 4
        /// bytes, so the 1024-float noise array takes 4096 bytes. Coherent memory means no flush is
        /// needed between the memory copy and the GPU transfer.
        /// </summary>
        private unsafe void UploadImageData(float[] data, Image image, int width, int height, Format format)
        {
            var bufferSize = (ulong)(data.Length * sizeof(float));

            // Create staging buffer
            Graphics.Vulkan.CreateBuffer(bufferSize, BufferUsageFlags.TransferSrcBit,
                                        MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit,
                                        out var stagingBuffer, out var stagingAllocation);

            // Copy data to staging buffer
            void* destPtr;
            // Uses the allocator's persistent mapping when there is one; otherwise it maps here
            // and unmaps after the copy.
            if (stagingAllocation.IsMapped)
                destPtr = stagingAllocation.MappedPointer;
            else
                _vk!.MapMemory(_device, stagingAllocation.Memory, stagingAllocation.Offset, bufferSize, 0, &destPtr);

            fixed (float* sourcePtr = data)
            {
                System.Buffer.MemoryCopy(sourcePtr, destPtr, (long)bufferSize, (long)bufferSize);
            }

            if (!stagingAllocation.IsMapped)
                _vk!.UnmapMemory(_device, stagingAllocation.Memory);

            // Copy from staging buffer to image
            Graphics.Vulkan.CopyBufferToImage(stagingBuffer, image, (uint)width, (uint)height);

            // Cleanup staging buffer
            VulkanFrameCallCounters.NoteDestroyBuffer();
            // The staging buffer is destroyed right after CopyBufferToImage returns, so that call
            // must have finished its transfer by then.
            _vk!.DestroyBuffer(_device, stagingBuffer, null);
            Graphics.Vulkan.FreeBufferAllocation(stagingAllocation);
        }

        /// <summary>
        /// Attachment order is 0 position, 1 normal, 2 albedo, 3 depth. This order must match
        /// CreateFramebuffers, the clear values in BeginGBufferPass and the three blend states of
        /// the G-buffer pipeline. All four load with clear from an undefined layout, which discards
        /// earlier contents, and store, so later passes can sample them.
        /// </summary>
        private unsafe void CreateRenderPasses()
        {
            // G-Buffer render pass (color + depth)
            var attachments = stackalloc AttachmentDescription[4];
            attachments[0] = new AttachmentDescription
            {
                Format = Format.R32G32B32A32Sfloat,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Clear,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.Undefined,
                FinalLayout = ImageLayout.ShaderReadOnlyOptimal
            };
            attachments[1] = new AttachmentDescription
            {
                Format = Format.R16G16B16A16Sfloat,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Clear,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.Undefined,
                FinalLayout = ImageLayout.ShaderReadOnlyOptimal
            };
            attachments[2] = new AttachmentDescription
            {
                Format = Format.R8G8B8A8Unorm,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Clear,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.Undefined,
                FinalLayout = ImageLayout.ShaderReadOnlyOptimal
            };
            // Depth ends in depth-stencil read-only layout, the layout the occlusion set declares
            // for binding 2, so it can be sampled without another transition.
            attachments[3] = new AttachmentDescription
            {
                Format = GBufferDepthFormat,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Clear,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.Undefined,
                FinalLayout = ImageLayout.DepthStencilReadOnlyOptimal
            };

            var colorAttachmentRefs = stackalloc AttachmentReference[3];
            colorAttachmentRefs[0] = new AttachmentReference { Attachment = 0, Layout = ImageLayout.ColorAttachmentOptimal };
            colorAttachmentRefs[1] = new AttachmentReference { Attachment = 1, Layout = ImageLayout.ColorAttachmentOptimal };
            colorAttachmentRefs[2] = new AttachmentReference { Attachment = 2, Layout = ImageLayout.ColorAttachmentOptimal };

            var depthAttachmentRef = new AttachmentReference
            {
                Attachment = 3,
                Layout = ImageLayout.DepthStencilAttachmentOptimal
            };

            var subpass = new SubpassDescription
            {
                PipelineBindPoint = PipelineBindPoint.Graphics,
                ColorAttachmentCount = 3,
                PColorAttachments = colorAttachmentRefs,
                PDepthStencilAttachment = &depthAttachmentRef
            };

            // Makes the subpass's attachment writes wait on early-fragment-test and color-output
            // work from before the pass. With a zero source access mask it orders execution but
            // makes no earlier writes visible.
            var dependency = new SubpassDependency
            {
                SrcSubpass = Vk.SubpassExternal,
                DstSubpass = 0,
                SrcStageMask = PipelineStageFlags.EarlyFragmentTestsBit | PipelineStageFlags.ColorAttachmentOutputBit,
                SrcAccessMask = 0,
                DstStageMask = PipelineStageFlags.EarlyFragmentTestsBit | PipelineStageFlags.ColorAttachmentOutputBit,
                DstAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.DepthStencilAttachmentWriteBit
            };

            var renderPassInfo = new RenderPassCreateInfo
            {
                SType = StructureType.RenderPassCreateInfo,
                AttachmentCount = 4,
                PAttachments = attachments,
                SubpassCount = 1,
                PSubpasses = &subpass,
                DependencyCount = 1,
                PDependencies = &dependency
            };

            var result = _vk!.CreateRenderPass(_device, &renderPassInfo, null, out _gBufferRenderPass);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create G-Buffer render pass: {result}");
            }
            // Each render pass handle is kept both in a field, which is used for recording and
            // pipeline creation here, and in Resources.
            Resources.GBufferRenderPass = _gBufferRenderPass;

            // SSAO calculation render pass (single color output)
            CreateSingleColorRenderPass(_ssaoFormat, out _ssaoRenderPass);
            Resources.SSAORenderPass = _ssaoRenderPass;

            // Blur render pass (single color output)
            CreateSingleColorRenderPass(_ssaoFormat, out _blurRenderPass);
            Resources.BlurRenderPass = _blurRenderPass;
        }

        /// <summary>
        /// Builds one color attachment in the given format that clears on load from undefined and
        /// ends in shader-read-only. Having no subpass dependencies, it leaves ordering between
        /// consecutive passes to the explicit barriers in RenderBlurPass.
        /// </summary>
        private unsafe void CreateSingleColorRenderPass(Format format, out RenderPass renderPass)
        {
            var attachment = new AttachmentDescription
            {
                Format = format,
                Samples = SampleCountFlags.Count1Bit,
                LoadOp = AttachmentLoadOp.Clear,
                StoreOp = AttachmentStoreOp.Store,
                StencilLoadOp = AttachmentLoadOp.DontCare,
                StencilStoreOp = AttachmentStoreOp.DontCare,
                InitialLayout = ImageLayout.Undefined,
                FinalLayout = ImageLayout.ShaderReadOnlyOptimal
            };

            var colorAttachmentRef = new AttachmentReference
            {
                Attachment = 0,
                Layout = ImageLayout.ColorAttachmentOptimal
            };

            var subpass = new SubpassDescription
            {
                PipelineBindPoint = PipelineBindPoint.Graphics,
                ColorAttachmentCount = 1,
                PColorAttachments = &colorAttachmentRef
            };

            var renderPassInfo = new RenderPassCreateInfo
            {
                SType = StructureType.RenderPassCreateInfo,
                AttachmentCount = 1,
                PAttachments = &attachment,
                SubpassCount = 1,
                PSubpasses = &subpass
            };

            var result = _vk!.CreateRenderPass(_device, &renderPassInfo, null, out renderPass);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create render pass: {result}");
            }
        }

        /// <summary>
        /// One FramebufferCreateInfo is reused for all four framebuffers: the extent stays, the
        /// render pass and attachment pointer change, and AttachmentCount drops to 1 after the
        /// G-buffer one and stays there. Each view is copied into a local so its address stays
        /// valid for the create call.
        /// </summary>
        private unsafe void CreateFramebuffers()
        {
            // G-Buffer framebuffer
            var attachments = stackalloc ImageView[4];
            attachments[0] = Resources.GBufferPositionView;
            attachments[1] = Resources.GBufferNormalView;
            attachments[2] = Resources.GBufferAlbedoView;
            attachments[3] = Resources.GBufferDepthView;

            var framebufferInfo = new FramebufferCreateInfo
            {
                SType = StructureType.FramebufferCreateInfo,
                RenderPass = _gBufferRenderPass,
                AttachmentCount = 4,
                PAttachments = attachments,
                Width = _extent.Width,
                Height = _extent.Height,
                Layers = 1
            };

            var result = _vk!.CreateFramebuffer(_device, &framebufferInfo, null, out _gBufferFramebuffer);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create G-Buffer framebuffer: {result}");
            }
            Resources.GBufferFramebuffer = _gBufferFramebuffer;

            // SSAO framebuffer
            var ssaoAttachment = Resources.SSAOTextureView;
            framebufferInfo.RenderPass = _ssaoRenderPass;
            framebufferInfo.AttachmentCount = 1;
            framebufferInfo.PAttachments = &ssaoAttachment;

            result = _vk.CreateFramebuffer(_device, &framebufferInfo, null, out _ssaoFramebuffer);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create SSAO framebuffer: {result}");
            }
            Resources.SSAOFramebuffer = _ssaoFramebuffer;

            // Blur framebuffer 1
            var blurAttachment = Resources.SSAOBlurTextureView;
            framebufferInfo.RenderPass = _blurRenderPass;
            framebufferInfo.PAttachments = &blurAttachment;

            result = _vk.CreateFramebuffer(_device, &framebufferInfo, null, out _blurFramebuffer);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create blur framebuffer: {result}");
            }
            Resources.BlurFramebuffer = _blurFramebuffer;

            // Blur framebuffer 2 (for vertical pass)
            var blurAttachment2 = Resources.SSAOTextureView;
            // The second blur framebuffer targets SSAOTexture again, closing the ping-pong so that
            // the vertical pass overwrites the raw result in place.
            framebufferInfo.PAttachments = &blurAttachment2;

            result = _vk.CreateFramebuffer(_device, &framebufferInfo, null, out _blurFramebuffer2);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create second blur framebuffer: {result}");
            }
        }

        /// <summary>
        /// Layout: 128 vec4 kernel samples (2048 bytes), a 16-float matrix (64 bytes) and four
        /// floats (16 bytes), 2128 bytes in all, exactly the 532 floats UpdateSSAOUniformBuffer
        /// writes. It is filled at once with the unflipped global projection, and RenderSSAOPass
        /// rewrites it with the caller's matrix on every call.
        /// </summary>
        private void CreateUniformBuffer()
        {
            // Create SSAO uniform buffer with kernel and parameters
            var bufferSize = (ulong)(128 * 16 + // 128 vec4 samples
                                    16 * 4 +   // 16 float projection matrix
                                    4 * 4);    // 4 float uniform params

            Graphics.Vulkan.CreateBuffer(bufferSize, BufferUsageFlags.UniformBufferBit,
                                        MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit,
                                        out Resources.SSAOKernelBuffer, out Resources.SSAOKernelAllocation);

            // Upload initial kernel data
            UpdateSSAOUniformBuffer(GLSLShader.ProjectionMatrixFloat);
        }

        /// <summary>
        /// Writes floats in sequence with a running offset: kernel at 0–511, matrix at 512–527,
        /// then radius, bias, clamped sample count and width/16 at 528–531. The matrix array needs
        /// at least 16 floats and Resources.SampleKernel at least 128 entries. A 1920-wide target
        /// writes a noise scale of 120, and a SampleCount of 0 is written as 1.0.
        /// </summary>
        private unsafe void UpdateSSAOUniformBuffer(float[] projectionMatrix)
        {
            if (_vk == null) return;

            // Map uniform buffer
            void* mappedMemory;
            // ulong.MaxValue is Vulkan's whole-size value, so mapping covers the rest of the
            // allocation from its offset.
            if (Resources.SSAOKernelAllocation.IsMapped)
                mappedMemory = Resources.SSAOKernelAllocation.MappedPointer;
            else
                _vk.MapMemory(_device, Resources.SSAOKernelAllocation.Memory, Resources.SSAOKernelAllocation.Offset, ulong.MaxValue, 0, &mappedMemory);

            // Copy kernel samples
            int offset = 0;
            for (int i = 0; i < 128; i++)
            {
                var sample = Resources.SampleKernel[i];
                ((float*)mappedMemory)[offset++] = sample.X;
                ((float*)mappedMemory)[offset++] = sample.Y;
                ((float*)mappedMemory)[offset++] = sample.Z;
                ((float*)mappedMemory)[offset++] = sample.W;
            }

            // Copy projection matrix
            for (int i = 0; i < 16; i++)
            {
                ((float*)mappedMemory)[offset++] = projectionMatrix[i];
            }

            // Copy uniform parameters
            ((float*)mappedMemory)[offset++] = Resources.Radius;
            ((float*)mappedMemory)[offset++] = Resources.Bias;
            ((float*)mappedMemory)[offset++] = Math.Clamp(SampleCount, 1, Resources.KernelSize);
            ((float*)mappedMemory)[offset++] = _extent.Width / 16.0f;      // noiseScaleX

            // Unmap
            if (!Resources.SSAOKernelAllocation.IsMapped)
                _vk.UnmapMemory(_device, Resources.SSAOKernelAllocation.Memory);
        }

        /// <summary>
        /// Builds three set layouts and one pool sized for exactly four sets, allocates all four in
        /// one call, then fills them. Resize only rewrites their contents through
        /// UpdateDescriptorSets, so layouts, pool and sets are created once per Initialize.
        /// </summary>
        private unsafe void CreateDescriptorSets()
        {
            if (_vk == null)
                throw new InvalidOperationException("SSAOManager not initialized");

            // SSAO descriptor set layout
            var ssaoBindings = stackalloc DescriptorSetLayoutBinding[5];
            ssaoBindings[0] = new DescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };
            ssaoBindings[1] = new DescriptorSetLayoutBinding
            {
                Binding = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };
            ssaoBindings[2] = new DescriptorSetLayoutBinding
            {
                Binding = 2,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };
            ssaoBindings[3] = new DescriptorSetLayoutBinding
            {
                Binding = 3,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };

            // Binding 4 is the kernel uniform buffer; bindings 0–3 receive the position, normal,
            // depth and noise samplers in UpdateDescriptorSetsInternal.
            ssaoBindings[4] = new DescriptorSetLayoutBinding
            {
                Binding = 4,
                DescriptorType = DescriptorType.UniformBuffer,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };

            var layoutInfo = new DescriptorSetLayoutCreateInfo
            {
                SType = StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = 5,
                PBindings = ssaoBindings
            };

            var result = _vk.CreateDescriptorSetLayout(_device, &layoutInfo, null, out Resources.SSAODescriptorLayout);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create SSAO descriptor layout: {result}");
            }

            // Blur descriptor set layout
            var blurBindings = stackalloc DescriptorSetLayoutBinding[3];
            // Blur layout: binding 0 takes the blur input, bindings 1 and 2 the position and
            // normal images.
            blurBindings[0] = new DescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };
            blurBindings[1] = new DescriptorSetLayoutBinding
            {
                Binding = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };
            blurBindings[2] = new DescriptorSetLayoutBinding
            {
                Binding = 2,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };

            layoutInfo.BindingCount = 3;
            layoutInfo.PBindings = blurBindings;

            result = _vk.CreateDescriptorSetLayout(_device, &layoutInfo, null, out Resources.BlurDescriptorLayout);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create blur descriptor layout: {result}");
            }

            // Composite descriptor set layout
            var compositeBindings = stackalloc DescriptorSetLayoutBinding[2];
            // Composite layout: albedo at binding 0 and final occlusion at binding 1. The apply
            // pipeline uses this layout and this set too.
            compositeBindings[0] = new DescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };
            compositeBindings[1] = new DescriptorSetLayoutBinding
            {
                Binding = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };

            layoutInfo.BindingCount = 2;
            layoutInfo.PBindings = compositeBindings;

            result = _vk.CreateDescriptorSetLayout(_device, &layoutInfo, null, out Resources.CompositeDescriptorLayout);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create composite descriptor layout: {result}");
            }

            // Create descriptor pool
            var poolSizes = stackalloc DescriptorPoolSize[2];
            // Twelve combined samplers: 4 for the occlusion set, 3 for each blur set and 2 for
            // composite. The pool must cover these counts, or allocating the four sets can fail.
            poolSizes[0] = new DescriptorPoolSize
            {
                Type = DescriptorType.CombinedImageSampler,
                DescriptorCount = 12  // 4 (SSAO) + 3 + 3 (blur) + 2 (composite)
            };
            poolSizes[1] = new DescriptorPoolSize
            {
                Type = DescriptorType.UniformBuffer,
                DescriptorCount = 1  // kernel uniform buffer in SSAO set
            };

            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                PoolSizeCount = 2,
                PPoolSizes = poolSizes,
                MaxSets = 4  // SSAO, blur horizontal, blur vertical, composite
            };

            result = _vk.CreateDescriptorPool(_device, &poolInfo, null, out Resources.SSAODescriptorPool);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to create SSAO descriptor pool: {result}");
            }

            // Allocate descriptor sets
            var layouts = stackalloc DescriptorSetLayout[4];
            // Both blur sets use the blur layout, so a single allocate call yields the occlusion,
            // horizontal blur, vertical blur and composite sets in that order.
            layouts[0] = Resources.SSAODescriptorLayout;
            layouts[1] = Resources.BlurDescriptorLayout;
            layouts[2] = Resources.BlurDescriptorLayout;
            layouts[3] = Resources.CompositeDescriptorLayout;

            var allocInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = Resources.SSAODescriptorPool,
                DescriptorSetCount = 4,
                PSetLayouts = layouts
            };

            var sets = stackalloc DescriptorSet[4];
            VulkanFrameCallCounters.NoteAllocateDescriptorSets();
            result = _vk.AllocateDescriptorSets(_device, &allocInfo, sets);
            if (result != Result.Success)
            {
                throw new Exception($"Failed to allocate SSAO descriptor sets: {result}");
            }

            Resources.SSAODescriptorSet = sets[0];
            Resources.BlurHorizontalDescriptorSet = sets[1];
            Resources.BlurVerticalDescriptorSet = sets[2];
            Resources.CompositeDescriptorSet = sets[3];

            // The sets are filled here at creation and again from Resize through the same routine.
            UpdateDescriptorSetsInternal();
        }

        /// <summary>
        /// This is the entry point Resize uses to rewrite every set with the current views.
        /// </summary>
        private void UpdateDescriptorSets()
        {
            UpdateDescriptorSetsInternal();
        }

        /// <summary>
        /// Writes image views and samplers into all four sets. It must run after every view exists
        /// and again whenever views are recreated, because the sets hold the handles themselves.
        /// </summary>
        private unsafe void UpdateDescriptorSetsInternal()
        {
            if (_vk == null) return;

            // SSAO descriptor set
            var imageInfos = stackalloc DescriptorImageInfo[4];
            imageInfos[0] = new DescriptorImageInfo
            {
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
                ImageView = Resources.GBufferPositionView,
                Sampler = _gbufferSampler
            };
            imageInfos[1] = new DescriptorImageInfo
            {
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
                ImageView = Resources.GBufferNormalView,
                Sampler = _gbufferSampler
            };
            // Depth is declared in depth-stencil read-only layout to match where the G-buffer pass
            // leaves it; every other image is declared shader-read-only.
            imageInfos[2] = new DescriptorImageInfo
            {
                ImageLayout = ImageLayout.DepthStencilReadOnlyOptimal,
                ImageView = Resources.GBufferDepthView,
                Sampler = _gbufferSampler
            };
            imageInfos[3] = new DescriptorImageInfo
            {
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
                ImageView = Resources.NoiseTextureView,
                // Use the dedicated noise sampler (REPEAT addressing) so that the
                // 16x16 noise image tiles seamlessly across the screen.
                Sampler = _noiseSampler
            };

            // A range of ulong.MaxValue is Vulkan's whole-size value, so the binding spans the
            // kernel buffer from offset 0 to its end.
            var kernelBufferInfo = new DescriptorBufferInfo
            {
                Buffer = Resources.SSAOKernelBuffer,
                Offset = 0,
                Range = ulong.MaxValue
            };

            var writes = stackalloc WriteDescriptorSet[5];
            // Bindings 0–3 take one image info each, in array order, so imageInfos indices equal
            // binding numbers.
            for (int i = 0; i < 4; i++)
            {
                writes[i] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = Resources.SSAODescriptorSet,
                    DstBinding = (uint)i,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    PImageInfo = &imageInfos[i]
                };
            }

            writes[4] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = Resources.SSAODescriptorSet,
                DstBinding = 4,
                DescriptorType = DescriptorType.UniformBuffer,
                DescriptorCount = 1,
                PBufferInfo = &kernelBufferInfo
            };

            _vk.UpdateDescriptorSets(_device, 5, writes, 0, null);

            // Blur descriptor sets
            UpdateBlurDescriptorSet(Resources.BlurHorizontalDescriptorSet, Resources.SSAOTextureView);
            UpdateBlurDescriptorSet(Resources.BlurVerticalDescriptorSet, Resources.SSAOBlurTextureView);

            // Composite descriptor set
            var compositeImageInfos = stackalloc DescriptorImageInfo[2];
            compositeImageInfos[0] = new DescriptorImageInfo
            {
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
                ImageView = Resources.GBufferAlbedoView,
                Sampler = _gbufferSampler
            };
            // Composite and apply read SSAOTexture, which holds the vertical blur result once
            // RenderBlurPass has run.
            compositeImageInfos[1] = new DescriptorImageInfo
            {
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
                ImageView = Resources.SSAOTextureView,
                Sampler = _gbufferSampler
            };

            var compositeWrites = stackalloc WriteDescriptorSet[2];
            for (int i = 0; i < 2; i++)
            {
                compositeWrites[i] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = Resources.CompositeDescriptorSet,
                    DstBinding = (uint)i,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    PImageInfo = &compositeImageInfos[i]
                };
            }

            _vk.UpdateDescriptorSets(_device, 2, compositeWrites, 0, null);
        }

        /// <summary>
        /// Binding 0 is the input occlusion image, and bindings 1 and 2 get the G-buffer position
        /// and normal views; all three use the nearest clamp-to-edge sampler.
        /// </summary>
        private unsafe void UpdateBlurDescriptorSet(DescriptorSet descriptorSet, ImageView inputView)
        {
            if (_vk == null) return;

            var imageInfos = stackalloc DescriptorImageInfo[3];
            imageInfos[0] = new DescriptorImageInfo
            {
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
                ImageView = inputView,
                Sampler = _gbufferSampler
            };
            imageInfos[1] = new DescriptorImageInfo
            {
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
                ImageView = Resources.GBufferPositionView,
                Sampler = _gbufferSampler
            };
            imageInfos[2] = new DescriptorImageInfo
            {
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal,
                ImageView = Resources.GBufferNormalView,
                Sampler = _gbufferSampler
            };

            var writes = stackalloc WriteDescriptorSet[3];
            for (int i = 0; i < 3; i++)
            {
                writes[i] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = descriptorSet,
                    DstBinding = (uint)i,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    PImageInfo = &imageInfos[i]
                };
            }

            _vk.UpdateDescriptorSets(_device, 3, writes, 0, null);
        }

        private unsafe void CreatePipelines()
        {
            // Loads seven SPIR-V files from the Shaders folder, creates their modules and builds
            // the five pipelines. The modules are destroyed in finally whether or not creation
            // succeeded, since pipelines no longer need them once built. One fullscreen vertex
            // module serves all four fullscreen pipelines.
            if (_vk == null) throw new InvalidOperationException("SSAOManager not initialized");

            // Load shaders
            var gbufferVertShader = LoadSpirv(Path.Combine("Shaders", "VulkanGBuffer.vert.spv"));
            var gbufferFragShader = LoadSpirv(Path.Combine("Shaders", "VulkanGBuffer.frag.spv"));
            var fullscreenVertShader = LoadSpirv(Path.Combine("Shaders", "VulkanSSAO.vert.spv"));
            var ssaoFragShader = LoadSpirv(Path.Combine("Shaders", "VulkanSSAO.frag.spv"));
            var blurFragShader = LoadSpirv(Path.Combine("Shaders", "VulkanSSAOBlur.frag.spv"));
            var compositeFragShader = LoadSpirv(Path.Combine("Shaders", "VulkanSSAOComposite.frag.spv"));
            var applyFragShader = LoadSpirv(Path.Combine("Shaders", "VulkanSSAOApply.frag.spv"));

            var gbufferVertModule = CreateShaderModule("SSAO.GBuffer.vert", gbufferVertShader);
            var gbufferFragModule = CreateShaderModule("SSAO.GBuffer.frag", gbufferFragShader);
            var fullscreenVertModule = CreateShaderModule("SSAO.Fullscreen.vert", fullscreenVertShader);
            var ssaoFragModule = CreateShaderModule("SSAO.Calculate.frag", ssaoFragShader);
            var blurFragModule = CreateShaderModule("SSAO.Blur.frag", blurFragShader);
            var compositeFragModule = CreateShaderModule("SSAO.Composite.frag", compositeFragShader);
            var applyFragModule = CreateShaderModule("SSAO.Apply.frag", applyFragShader);

            // Calculation and blur run at one sample against this class's render passes and write
            // only red. Composite and apply use the main render pass and its MSAA sample count and
            // write all four channels. Only blur (a 16-byte vector) and apply (one float) get push
            // ranges, both for the fragment stage only.
            try
            {
                // Create G-Buffer pipeline
                CreateGBufferPipeline(gbufferVertModule, gbufferFragModule);

                // Create SSAO calculation pipeline
                CreateFullscreenPipeline("SSAO.Calculate", fullscreenVertModule, ssaoFragModule,
                                       Resources.SSAODescriptorLayout, _ssaoRenderPass, SampleCountFlags.Count1Bit,
                                       ColorComponentFlags.RBit, out _ssaoPipeline, out _ssaoPipelineLayout);

                // Create blur pipeline
                CreateFullscreenPipeline("SSAO.Blur", fullscreenVertModule, blurFragModule,
                                       Resources.BlurDescriptorLayout, _blurRenderPass, SampleCountFlags.Count1Bit,
                                       ColorComponentFlags.RBit, out _blurPipeline, out _blurPipelineLayout,
                                       pushConstantSize: (uint)sizeof(Vector4), pushConstantStages: ShaderStageFlags.FragmentBit);

                // Composite must be a color-only overlay without depth testing or writing.
                CreateFullscreenPipeline("SSAO.Composite", fullscreenVertModule, compositeFragModule,
                                       Resources.CompositeDescriptorLayout, Graphics.Vulkan._renderPass,
                                       Graphics.Vulkan._msaaSamples, ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                       ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                                       out _compositePipeline, out _compositePipelineLayout);

                // Apply multiplies the scene color by the occlusion output.
                CreateFullscreenPipeline("SSAO.Apply", fullscreenVertModule, applyFragModule,
                                       Resources.CompositeDescriptorLayout, Graphics.Vulkan._renderPass,
                                       Graphics.Vulkan._msaaSamples, ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                       ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                                       out _applyPipeline, out _applyPipelineLayout, true,
                                       BlendFactor.Zero, BlendFactor.SrcColor, BlendOp.Add,
                                       BlendFactor.Zero, BlendFactor.One, BlendOp.Add, pushConstantSize: sizeof(float),
                                       pushConstantStages: ShaderStageFlags.FragmentBit);
            }
            finally
            {
                // Cleanup shader modules
                _vk.DestroyShaderModule(_device, gbufferVertModule, null);
                _vk.DestroyShaderModule(_device, gbufferFragModule, null);
                _vk.DestroyShaderModule(_device, fullscreenVertModule, null);
                _vk.DestroyShaderModule(_device, ssaoFragModule, null);
                _vk.DestroyShaderModule(_device, blurFragModule, null);
                _vk.DestroyShaderModule(_device, compositeFragModule, null);
                _vk.DestroyShaderModule(_device, applyFragModule, null);
            }
        }

        private static byte[] LoadSpirv(string relativePath) => VulkanPipeline.LoadSpirv(relativePath, true);

        /// <summary>
        /// Pins the byte array for the create call. CodeSize counts bytes while PCode is read as
        /// 32-bit words, so the file length must be a multiple of 4. A failure throws; the name is
        /// used only for diagnostics.
        /// </summary>
        private unsafe ShaderModule CreateShaderModule(string name, byte[] code)
        {
            if (_vk == null) throw new InvalidOperationException("SSAOManager not initialized");

            VulkanOverlayDiagnostics.ShaderModuleCreating(name, code);
            fixed (byte* codePtr = code)
            {
                var createInfo = new ShaderModuleCreateInfo
                {
                    SType = StructureType.ShaderModuleCreateInfo,
                    CodeSize = (nuint)code.Length,
                    PCode = (uint*)codePtr
                };

                var result = _vk.CreateShaderModule(_device, &createInfo, null, out var module);
                if (result != Result.Success)
                {
                    throw new Exception($"Failed to create shader module: {result}");
                }
                return module;
            }
        }

        /// <summary>
        /// Builds the scene pipeline for the G-buffer pass: triangle lists, no culling, one sample,
        /// reverse-Z depth test with writes, and three unblended color outputs. The entry-point
        /// name is marshalled into unmanaged ANSI memory and freed in finally once creation is
        /// done.
        /// </summary>
        private unsafe void CreateGBufferPipeline(ShaderModule vertModule, ShaderModule fragModule)
        {
            if (_vk == null) return;

            var mainNamePtr = Marshal.StringToHGlobalAnsi("main");
            try
            {
                var shaderStages = stackalloc PipelineShaderStageCreateInfo[2];
                shaderStages[0] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.VertexBit,
                    Module = vertModule,
                    PName = (byte*)mainNamePtr
                };
                shaderStages[1] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.FragmentBit,
                    Module = fragModule,
                    PName = (byte*)mainNamePtr
                };

                // Vertex input - match VertexPNUVId
                var vertexBindingDescription = new VertexInputBindingDescription
                {
                    Binding = 0,
                    Stride = (uint)sizeof(VertexPNUVId),
                    InputRate = VertexInputRate.Vertex
                };

                // Two attributes are fetched per vertex, a 3-float value at byte 0 and another at
                // byte 12. The stride is the full VertexPNUVId size, so any further fields in each
                // vertex are stepped over.
                var vertexAttributeDescriptions = stackalloc VertexInputAttributeDescription[2];
                vertexAttributeDescriptions[0] = new VertexInputAttributeDescription
                {
                    Binding = 0,
                    Location = 0,
                    Format = Format.R32G32B32Sfloat,
                    Offset = 0
                };
                vertexAttributeDescriptions[1] = new VertexInputAttributeDescription
                {
                    Binding = 0,
                    Location = 1,
                    Format = Format.R32G32B32Sfloat,
                    Offset = 12
                };

                var vertexInputInfo = new PipelineVertexInputStateCreateInfo
                {
                    SType = StructureType.PipelineVertexInputStateCreateInfo,
                    VertexBindingDescriptionCount = 1,
                    PVertexBindingDescriptions = &vertexBindingDescription,
                    VertexAttributeDescriptionCount = 2,
                    PVertexAttributeDescriptions = vertexAttributeDescriptions
                };

                var inputAssembly = new PipelineInputAssemblyStateCreateInfo
                {
                    SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                    Topology = PrimitiveTopology.TriangleList,
                    PrimitiveRestartEnable = false
                };

                var viewportState = new PipelineViewportStateCreateInfo
                {
                    SType = StructureType.PipelineViewportStateCreateInfo,
                    ViewportCount = 1,
                    ScissorCount = 1
                };

                // Viewport and scissor are dynamic, so both must be set on the command buffer
                // before drawing with this pipeline.
                var dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
                var dynamicState = new PipelineDynamicStateCreateInfo
                {
                    SType = StructureType.PipelineDynamicStateCreateInfo,
                    DynamicStateCount = 2,
                    PDynamicStates = dynamicStates
                };

                // With CullMode None, FrontFace has no effect on culling, so both sides of every
                // triangle are written.
                var rasterizer = new PipelineRasterizationStateCreateInfo
                {
                    SType = StructureType.PipelineRasterizationStateCreateInfo,
                    DepthClampEnable = false,
                    RasterizerDiscardEnable = false,
                    PolygonMode = PolygonMode.Fill,
                    LineWidth = 1.0f,
                    CullMode = CullModeFlags.None,
                    FrontFace = FrontFace.Clockwise,
                    DepthBiasEnable = false
                };

                var multisampling = new PipelineMultisampleStateCreateInfo
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    SampleShadingEnable = false,
                    RasterizationSamples = SampleCountFlags.Count1Bit
                };

                // Greater must stay paired with the 0 depth clear in BeginGBufferPass. With Less,
                // no depth in [0,1] would pass against a cleared 0.
                var depthStencil = new PipelineDepthStencilStateCreateInfo
                {
                    SType = StructureType.PipelineDepthStencilStateCreateInfo,
                    DepthTestEnable = true,
                    DepthWriteEnable = true,
                    DepthCompareOp = CompareOp.Greater,
                    DepthBoundsTestEnable = false,
                    StencilTestEnable = false
                };

                // One blend state per color attachment; the count must equal the subpass's three
                // color attachments.
                var colorBlendAttachments = stackalloc PipelineColorBlendAttachmentState[3];
                for (int i = 0; i < 3; i++)
                {
                    colorBlendAttachments[i] = new PipelineColorBlendAttachmentState
                    {
                        ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                        BlendEnable = false
                    };
                }

                var colorBlending = new PipelineColorBlendStateCreateInfo
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                    LogicOpEnable = false,
                    AttachmentCount = 3,
                    PAttachments = colorBlendAttachments
                };

                // Push constant range for shader flags
                var pushConstantRange = new PushConstantRange
                {
                    StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                    Offset = 0,
                    Size = 128  // Enough for model matrix + colors + ID + pixel size
                };

                var pushConstantRangePtr = stackalloc PushConstantRange[1];
                *pushConstantRangePtr = pushConstantRange;

                // Descriptor set layouts (match VulkanPipeline)
                var setLayouts = stackalloc DescriptorSetLayout[3];
                // The layout declares three sets taken from the shared layouts, and SetLayoutCount
                // stays 3 whether or not each shared layout is present.
                uint setLayoutCount = 3;
                if (VulkanPipelineMaster.SharedGlobalDescriptorSetLayout is { } globalLayout)
                    setLayouts[0] = globalLayout;
                if (VulkanPipelineMaster.SharedPerPipelineDescriptorSetLayout is { } perPipelineLayout)
                    setLayouts[1] = perPipelineLayout;
                if (VulkanPipelineMaster.SharedMeshFlagsDescriptorSetLayout is { } meshLayout)
                    setLayouts[2] = meshLayout;

                var pipelineLayoutInfo = new PipelineLayoutCreateInfo
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = setLayoutCount,
                    PSetLayouts = setLayouts,
                    PushConstantRangeCount = 1,
                    PPushConstantRanges = pushConstantRangePtr
                };

                var result = _vk.CreatePipelineLayout(_device, &pipelineLayoutInfo, null, out _gBufferPipelineLayout);
                VulkanOverlayDiagnostics.Event("ssao:layout:gbuffer", $"SSAO_PIPELINE_LAYOUT name=SSAO.GBuffer result={result} handle=0x{_gBufferPipelineLayout.Handle:X} descriptorSetCount={setLayoutCount} pushStages={pushConstantRange.StageFlags} pushOffset={pushConstantRange.Offset} pushBytes={pushConstantRange.Size}");
                if (result != Result.Success)
                {
                    throw new Exception($"Failed to create G-Buffer pipeline layout: {result}");
                }

                var pipelineInfo = new GraphicsPipelineCreateInfo
                {
                    SType = StructureType.GraphicsPipelineCreateInfo,
                    StageCount = 2,
                    PStages = shaderStages,
                    PVertexInputState = &vertexInputInfo,
                    PInputAssemblyState = &inputAssembly,
                    PViewportState = &viewportState,
                    PDynamicState = &dynamicState,
                    PRasterizationState = &rasterizer,
                    PMultisampleState = &multisampling,
                    PDepthStencilState = &depthStencil,
                    PColorBlendState = &colorBlending,
                    Layout = _gBufferPipelineLayout,
                    RenderPass = _gBufferRenderPass,
                    Subpass = 0
                };

                VulkanOverlayDiagnostics.PipelineCreating("SSAO.GBuffer", in pipelineInfo);
                result = _vk.CreateGraphicsPipelines(_device, default(PipelineCache), 1, &pipelineInfo, null, out _gBufferPipeline);
                VulkanOverlayDiagnostics.PipelineCreationFailed("SSAO.GBuffer", result, pipelineInfo.RenderPass);
                if (result != Result.Success)
                {
                    throw new Exception($"Failed to create G-Buffer pipeline: {result}");
                }
                // This viewport is built only for the diagnostics report; the pipeline takes its
                // viewport and scissor dynamically.
                var viewport = new Viewport { X = 0, Y = 0, Width = _extent.Width, Height = _extent.Height, MinDepth = 0.0f, MaxDepth = 1.0f };
                VulkanOverlayDiagnostics.PipelineCreated("SSAO.GBuffer", result, _gBufferPipeline.Handle,
                    pipelineInfo.RenderPass, depthStencil, viewport);
            }
            finally
            {
                Marshal.FreeHGlobal(mainNamePtr);
            }
        }

        /// <summary>
        /// Shared builder for the fullscreen passes: no vertex buffers, a triangle list drawn with
        /// 3 vertices, no culling, no depth test or write, and one color attachment with the given
        /// write mask and optional blending. With no vertex input declared, the vertex shader must
        /// derive positions from the vertex index. A push range is added only when pushConstantSize
        /// is nonzero.
        /// </summary>
        private unsafe void CreateFullscreenPipeline(string name, ShaderModule vertModule, ShaderModule fragModule,
                                                    DescriptorSetLayout descriptorLayout, RenderPass renderPass,
                                                    SampleCountFlags rasterizationSamples,
                                                    ColorComponentFlags colorWriteMask,
                                                    out Pipeline pipeline,
                                                    out PipelineLayout pipelineLayout,
                                                    bool enableBlend = false,
                                                    BlendFactor srcColorBlendFactor = BlendFactor.One,
                                                    BlendFactor dstColorBlendFactor = BlendFactor.Zero,
                                                    BlendOp colorBlendOp = BlendOp.Add,
                                                    BlendFactor srcAlphaBlendFactor = BlendFactor.One,
                                                    BlendFactor dstAlphaBlendFactor = BlendFactor.Zero,
                                                    BlendOp alphaBlendOp = BlendOp.Add,
                                                    uint pushConstantSize = 0,
                                                    ShaderStageFlags pushConstantStages = 0)
        {
            if (_vk == null)
                throw new InvalidOperationException("SSAOManager not initialized");

            var mainNamePtr = Marshal.StringToHGlobalAnsi("main");
            try
            {
                var shaderStages = stackalloc PipelineShaderStageCreateInfo[2];
                shaderStages[0] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.VertexBit,
                    Module = vertModule,
                    PName = (byte*)mainNamePtr
                };
                shaderStages[1] = new PipelineShaderStageCreateInfo
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.FragmentBit,
                    Module = fragModule,
                    PName = (byte*)mainNamePtr
                };

                var vertexInputInfo = new PipelineVertexInputStateCreateInfo
                {
                    SType = StructureType.PipelineVertexInputStateCreateInfo,
                    VertexBindingDescriptionCount = 0,
                    VertexAttributeDescriptionCount = 0
                };

                var inputAssembly = new PipelineInputAssemblyStateCreateInfo
                {
                    SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                    Topology = PrimitiveTopology.TriangleList,
                    PrimitiveRestartEnable = false
                };

                var viewportState = new PipelineViewportStateCreateInfo
                {
                    SType = StructureType.PipelineViewportStateCreateInfo,
                    ViewportCount = 1,
                    ScissorCount = 1
                };

                var dynamicStates = stackalloc DynamicState[2] { DynamicState.Viewport, DynamicState.Scissor };
                var dynamicState = new PipelineDynamicStateCreateInfo
                {
                    SType = StructureType.PipelineDynamicStateCreateInfo,
                    DynamicStateCount = 2,
                    PDynamicStates = dynamicStates
                };

                var rasterizer = new PipelineRasterizationStateCreateInfo
                {
                    SType = StructureType.PipelineRasterizationStateCreateInfo,
                    DepthClampEnable = false,
                    RasterizerDiscardEnable = false,
                    PolygonMode = PolygonMode.Fill,
                    LineWidth = 1.0f,
                    CullMode = CullModeFlags.None,
                    FrontFace = FrontFace.Clockwise,
                    DepthBiasEnable = false
                };

                var multisampling = new PipelineMultisampleStateCreateInfo
                {
                    SType = StructureType.PipelineMultisampleStateCreateInfo,
                    SampleShadingEnable = false,
                    RasterizationSamples = rasterizationSamples
                };

                var depthStencil = new PipelineDepthStencilStateCreateInfo
                {
                    SType = StructureType.PipelineDepthStencilStateCreateInfo,
                    DepthTestEnable = false,
                    DepthWriteEnable = false,
                    DepthCompareOp = CompareOp.Always,
                    DepthBoundsTestEnable = false,
                    StencilTestEnable = false
                };

                // The default factors One/Zero with Add give a plain overwrite even when blending
                // is enabled. The apply call passes Zero/SrcColor for color, which gives
                // destination × shader color (a 0.8 scene value with a 0.5 output becomes 0.4),
                // and Zero/One for alpha, which keeps the destination alpha.
                var colorBlendAttachment = new PipelineColorBlendAttachmentState
                {
                    ColorWriteMask = colorWriteMask,
                    BlendEnable = enableBlend,
                    SrcColorBlendFactor = srcColorBlendFactor,
                    DstColorBlendFactor = dstColorBlendFactor,
                    ColorBlendOp = colorBlendOp,
                    SrcAlphaBlendFactor = srcAlphaBlendFactor,
                    DstAlphaBlendFactor = dstAlphaBlendFactor,
                    AlphaBlendOp = alphaBlendOp
                };

                var colorBlending = new PipelineColorBlendStateCreateInfo
                {
                    SType = StructureType.PipelineColorBlendStateCreateInfo,
                    LogicOpEnable = false,
                    AttachmentCount = 1,
                    PAttachments = &colorBlendAttachment
                };

                var descriptorLayouts = stackalloc DescriptorSetLayout[1];
                descriptorLayouts[0] = descriptorLayout;

                var pipelineLayoutInfo = new PipelineLayoutCreateInfo
                {
                    SType = StructureType.PipelineLayoutCreateInfo,
                    SetLayoutCount = 1,
                    PSetLayouts = descriptorLayouts,
                    PushConstantRangeCount = 0,
                    PPushConstantRanges = null
                };
                // Declared outside the if so that its address stays valid until
                // CreatePipelineLayout reads it.
                PushConstantRange pushConstantRange = default;

                if (pushConstantSize != 0)
                {
                    pushConstantRange = new PushConstantRange
                    {
                        StageFlags = pushConstantStages,
                        Offset = 0,
                        Size = pushConstantSize
                    };
                    pipelineLayoutInfo.PushConstantRangeCount = 1;
                    pipelineLayoutInfo.PPushConstantRanges = &pushConstantRange;
                }

                var result = _vk.CreatePipelineLayout(_device, &pipelineLayoutInfo, null, out pipelineLayout);
                VulkanOverlayDiagnostics.Event("ssao:layout:" + name, $"SSAO_PIPELINE_LAYOUT name={name} result={result} handle=0x{pipelineLayout.Handle:X} descriptorSetCount=1 pushStages={pushConstantStages} pushOffset=0 pushBytes={pushConstantSize}");
                if (result != Result.Success)
                {
                    throw new Exception($"Failed to create pipeline layout: {result}");
                }

                var pipelineInfo = new GraphicsPipelineCreateInfo
                {
                    SType = StructureType.GraphicsPipelineCreateInfo,
                    StageCount = 2,
                    PStages = shaderStages,
                    PVertexInputState = &vertexInputInfo,
                    PInputAssemblyState = &inputAssembly,
                    PViewportState = &viewportState,
                    PDynamicState = &dynamicState,
                    PRasterizationState = &rasterizer,
                    PMultisampleState = &multisampling,
                    PDepthStencilState = &depthStencil,
                    PColorBlendState = &colorBlending,
                    Layout = pipelineLayout,
                    RenderPass = renderPass,
                    Subpass = 0
                };

                VulkanOverlayDiagnostics.PipelineCreating(name, in pipelineInfo);
                result = _vk.CreateGraphicsPipelines(_device, default(PipelineCache), 1, &pipelineInfo, null, out pipeline);
                VulkanOverlayDiagnostics.PipelineCreationFailed(name, result, pipelineInfo.RenderPass);
                if (result != Result.Success)
                {
                    throw new Exception($"Failed to create fullscreen pipeline: {result}");
                }
                // As in the G-buffer builder, this viewport only feeds the creation report.
                var viewport = new Viewport { X = 0, Y = 0, Width = _extent.Width, Height = _extent.Height, MinDepth = 0.0f, MaxDepth = 1.0f };
                VulkanOverlayDiagnostics.PipelineCreated(name, result, pipeline.Handle,
                    pipelineInfo.RenderPass, depthStencil, viewport);
            }
            finally
            {
                Marshal.FreeHGlobal(mainNamePtr);
            }
        }

        /// <summary>
        /// For each G-buffer image the view is destroyed before the image and the image before its
        /// memory is freed. Only the allocation fields are reset to default; the view and image
        /// fields keep their old handles until CreateGBufferResources replaces them.
        /// </summary>
        private unsafe void DestroyGBufferResources()
        {
            if (_vk == null) return;

            if (Resources.GBufferPositionView.Handle != 0)
            {
                _vk.DestroyImageView(_device, Resources.GBufferPositionView, null);
            }
            if (Resources.GBufferPosition.Handle != 0)
            {
                _vk.DestroyImage(_device, Resources.GBufferPosition, null);
            }
            if (Resources.GBufferPositionAllocation.IsValid)
            {
                Graphics.Vulkan.FreeImageAllocation(Resources.GBufferPositionAllocation);
                Resources.GBufferPositionAllocation = default;
            }

            if (Resources.GBufferNormalView.Handle != 0)
            {
                _vk.DestroyImageView(_device, Resources.GBufferNormalView, null);
            }
            if (Resources.GBufferNormal.Handle != 0)
            {
                _vk.DestroyImage(_device, Resources.GBufferNormal, null);
            }
            if (Resources.GBufferNormalAllocation.IsValid)
            {
                Graphics.Vulkan.FreeImageAllocation(Resources.GBufferNormalAllocation);
                Resources.GBufferNormalAllocation = default;
            }

            if (Resources.GBufferAlbedoView.Handle != 0)
            {
                _vk.DestroyImageView(_device, Resources.GBufferAlbedoView, null);
            }
            if (Resources.GBufferAlbedo.Handle != 0)
            {
                _vk.DestroyImage(_device, Resources.GBufferAlbedo, null);
            }
            if (Resources.GBufferAlbedoAllocation.IsValid)
            {
                Graphics.Vulkan.FreeImageAllocation(Resources.GBufferAlbedoAllocation);
                Resources.GBufferAlbedoAllocation = default;
            }

            if (Resources.GBufferDepthView.Handle != 0)
            {
                _vk.DestroyImageView(_device, Resources.GBufferDepthView, null);
            }
            if (Resources.GBufferDepth.Handle != 0)
            {
                _vk.DestroyImage(_device, Resources.GBufferDepth, null);
            }
            if (Resources.GBufferDepthAllocation.IsValid)
            {
                Graphics.Vulkan.FreeImageAllocation(Resources.GBufferDepthAllocation);
                Resources.GBufferDepthAllocation = default;
            }
        }

        /// <summary>
        /// Uses the same view, image, memory order for the raw and blurred occlusion images, and
        /// resets only the allocation fields.
        /// </summary>
        private unsafe void DestroySSAOResources()
        {
            if (_vk == null) return;

            if (Resources.SSAOTextureView.Handle != 0)
            {
                _vk.DestroyImageView(_device, Resources.SSAOTextureView, null);
            }
            if (Resources.SSAOTexture.Handle != 0)
            {
                _vk.DestroyImage(_device, Resources.SSAOTexture, null);
            }
            if (Resources.SSAOTextureAllocation.IsValid)
            {
                Graphics.Vulkan.FreeImageAllocation(Resources.SSAOTextureAllocation);
                Resources.SSAOTextureAllocation = default;
            }

            if (Resources.SSAOBlurTextureView.Handle != 0)
            {
                _vk.DestroyImageView(_device, Resources.SSAOBlurTextureView, null);
            }
            if (Resources.SSAOBlurTexture.Handle != 0)
            {
                _vk.DestroyImage(_device, Resources.SSAOBlurTexture, null);
            }
            if (Resources.SSAOBlurTextureAllocation.IsValid)
            {
                Graphics.Vulkan.FreeImageAllocation(Resources.SSAOBlurTextureAllocation);
                Resources.SSAOBlurTextureAllocation = default;
            }
        }

        /// <summary>
        /// All four framebuffers are destroyed, but their fields keep the old handles, so
        /// CreateFramebuffers must follow before any recording, as Resize does.
        /// </summary>
        private unsafe void DestroyFramebuffers()
        {
            if (_vk == null) return;

            if (_gBufferFramebuffer.Handle != 0)
            {
                _vk.DestroyFramebuffer(_device, _gBufferFramebuffer, null);
            }
            if (_ssaoFramebuffer.Handle != 0)
            {
                _vk.DestroyFramebuffer(_device, _ssaoFramebuffer, null);
            }
            if (_blurFramebuffer.Handle != 0)
            {
                _vk.DestroyFramebuffer(_device, _blurFramebuffer, null);
            }
            if (_blurFramebuffer2.Handle != 0)
            {
                _vk.DestroyFramebuffer(_device, _blurFramebuffer2, null);
            }
        }

        /// <summary>
        /// Each pipeline is destroyed before its layout. The fields keep their handles, so
        /// CreatePipelines must run before any further recording.
        /// </summary>
        private unsafe void DestroyPipelines()
        {
            if (_vk == null) return;

            if (_gBufferPipeline.Handle != 0)
            {
                _vk.DestroyPipeline(_device, _gBufferPipeline, null);
            }
            if (_gBufferPipelineLayout.Handle != 0)
            {
                _vk.DestroyPipelineLayout(_device, _gBufferPipelineLayout, null);
            }

            if (_ssaoPipeline.Handle != 0)
            {
                _vk.DestroyPipeline(_device, _ssaoPipeline, null);
            }
            if (_ssaoPipelineLayout.Handle != 0)
            {
                _vk.DestroyPipelineLayout(_device, _ssaoPipelineLayout, null);
            }

            if (_blurPipeline.Handle != 0)
            {
                _vk.DestroyPipeline(_device, _blurPipeline, null);
            }
            if (_blurPipelineLayout.Handle != 0)
            {
                _vk.DestroyPipelineLayout(_device, _blurPipelineLayout, null);
            }

            if (_compositePipeline.Handle != 0)
            {
                _vk.DestroyPipeline(_device, _compositePipeline, null);
            }
            if (_compositePipelineLayout.Handle != 0)
            {
                _vk.DestroyPipelineLayout(_device, _compositePipelineLayout, null);
            }

            if (_applyPipeline.Handle != 0)
            {
                _vk.DestroyPipeline(_device, _applyPipeline, null);
            }
            if (_applyPipelineLayout.Handle != 0)
            {
                _vk.DestroyPipelineLayout(_device, _applyPipelineLayout, null);
            }
        }
        #endregion
    }
}
