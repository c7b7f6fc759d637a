/*
 * Draws a full-screen background at the start of the main render pass, either a vertical
 * two-colour gradient or an HDRI backdrop. PrepareHdriBackground must run before recording. It
 * builds the descriptor objects and pipeline through EnsurePipelineResources, writes the
 * projection block into a host-visible buffer, and binds either the HDRI maps or a dummy texture.
 * It also stores in _drawHdri which of the two was bound. DrawBackgroundGradient later binds that
 * set and pushes the colours, with BottomColor.W telling the shader which mode to use. The
 * pipeline is rebuilt when the render pass or sample count changes, while the descriptor objects
 * persist until DeletePipelineResources.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using Teltazo.SolidsSharp.Core;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace Teltazo.OpenGL;

/// <summary>
/// Full-screen viewport background drawn first in the main pass: the vertical colour gradient, or
/// the equirectangular HDRI backdrop framed by ViewportHdriBackground. Six vertices with no vertex
/// buffer; positions come from the VulkanBackground vertex shader that the ground compositor
/// shares.
/// </summary>
internal sealed class BackgroundPipeline : VulkanPipeline
{
    /// <summary>
    /// HDRI framing in world space: Environment holds the NDC extents (TangentX, TangentY) and the
    /// three directions carry W = 0.
    /// </summary>
    internal readonly record struct HdriBackdrop(Vector2 Environment, Vector4 Right, Vector4 Up, Vector4 Forward);

    /// <summary>
    /// std140 block at binding 2: Right.w = TangentX, Up.w = TangentY, Forward.w = 1 for
    /// perspective framing, Eye.w = exposure, Framing = (orthographic half width, half height,
    /// ground dome radius, ground projection on), then the ground plane.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HdriProjection
    {
        /// <summary>
        /// Six Vector4 fields in sequential layout make 96 bytes with no padding, which matches
        /// std140, where each vec4 is 16-byte aligned. sizeof of this struct sets both the buffer
        /// size and the descriptor range.
        /// </summary>
        internal Vector4 Right, Up, Forward, Eye, Framing, GroundProjection;
    }

    /// <summary>Bottom and top gradient colours; BottomColor.W is 1 when the HDRI is drawn.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BackgroundPushConstants
    {
        /// <summary>
        /// Two Vector4 values give 32 bytes, the size of the fragment-only push constant range
        /// declared in the pipeline layout.
        /// </summary>
        internal Vector4 BottomColor, TopColor;
    }

    private static BackgroundPipeline? _instance;

    /// <summary>
    /// The null-forgiving operator hides that this is null until some BackgroundPipeline has been
    /// constructed.
    /// </summary>
    public static BackgroundPipeline Instance => _instance!;

    /// <summary>
    /// Created together with _pool, _set and _layout inside one block of EnsurePipelineResources,
    /// keyed on this handle being zero.
    /// </summary>
    private DescriptorSetLayout _setLayout;
    private DescriptorPool _pool;
    /// <summary>
    /// Allocated from _pool, so it is released when the pool is destroyed rather than freed on its
    /// own.
    /// </summary>
    private DescriptorSet _set;
    private PipelineLayout _layout;
    /// <summary>
    /// Created lazily by RequireHdriProjectionBuffer, and rewritten through its mapped pointer on
    /// every PrepareHdriBackground.
    /// </summary>
    private BufferInfo? _projection;
    /// <summary>
    /// Written by PrepareHdriBackground and read by DrawBackgroundGradient to set BottomColor.W.
    /// </summary>
    private bool _drawHdri;
    /// <summary>
    /// The render pass handle and sample count the current pipeline was built for; a mismatch
    /// triggers a rebuild.
    /// </summary>
    private ulong _renderPass;
    private SampleCountFlags _samples;

    public BackgroundPipeline()
        : base(nameof(BuiltInVulkanEffects.Background))
    {
        // The last constructed object becomes the instance.
        _instance = this;
    }

    /// <summary>
    /// The HDRI backdrop is available when it is enabled and both HDRI maps are ready to sample.
    /// </summary>
    internal bool TryGetHdriBackground(out HdriBackdrop background, out DescriptorImageInfo environment, out DescriptorImageInfo irradiance)
    {
        // Outputs are zeroed first, so every false return leaves default values.
        background = default;
        environment = irradiance = default;
        // The first pattern proves HDRIPipeline.Instance non-null, which is why the second access
        // skips the null check.
        if (!ViewportHdriBackground.Enabled ||
            HDRIPipeline.Instance?.SpecularTexture is not { IsSampledReady: true } specular ||
            HDRIPipeline.Instance.DiffuseTexture is not { IsSampledReady: true } diffuse)
            return false;
        VulkanPipelineMaster.EnsureSharedSamplers();
        // Shared samplers may still be missing after the ensure call, and then the backdrop counts
        // as unavailable.
        if (VulkanPipelineMaster.SharedPerPipelineHdriSampler is not Sampler sampler)
            return false;

        // Directions get W = 0 so they act as directions, not points, in world space.
        background = new HdriBackdrop(
            new Vector2(ViewportHdriBackground.TangentX, ViewportHdriBackground.TangentY),
            new Vector4(ViewportHdriBackground.Right, 0),
            new Vector4(ViewportHdriBackground.Up, 0),
            new Vector4(ViewportHdriBackground.Forward, 0));
        // One shared sampler serves both the specular environment map and the diffuse irradiance
        // map.
        environment = new DescriptorImageInfo(sampler, specular.View, ImageLayout.ShaderReadOnlyOptimal);
        irradiance = new DescriptorImageInfo(sampler, diffuse.View, ImageLayout.ShaderReadOnlyOptimal);
        return true;
    }

    /// <summary>
    /// The projection block, rewritten by PrepareHdriBackground. Created on first use.
    /// </summary>
    internal unsafe DescriptorBufferInfo RequireHdriProjectionBuffer()
    {
        // A single buffer of sizeof(HdriProjection) bytes is reused across frames; host-visible
        // memory lets the CPU write it without a staging copy.
        if (_projection is null)
        {
            Graphics.Vulkan.CreateHostVisibleBuffer((ulong)sizeof(HdriProjection), BufferUsageFlags.UniformBufferBit,
                out Buffer buffer, out VulkanMemoryAllocation allocation);
            _projection = new BufferInfo { Buffer = buffer, Allocation = allocation };
        }
        // The descriptor covers the whole struct from offset 0 and is rebuilt on each call; only
        // the buffer persists.
        return new DescriptorBufferInfo(_projection.Buffer, 0, (ulong)sizeof(HdriProjection));
    }

    /// <summary>
    /// Runs before frame recording: writes the projection block and points the background set at
    /// the HDRI maps, or at the dummy texture when the gradient is drawn.
    /// </summary>
    internal unsafe void PrepareHdriBackground()
    {
        // With no device or render pass, no set exists yet, and the method returns before touching
        // the buffer.
        EnsurePipelineResources();
        if (_set.Handle == 0)
            return;

        // The X and Y half extents go into Framing.x and Framing.y for orthographic framing.
        var hdri = ViewportHdriBackground.OrthographicHalfSize;
        var projection = new HdriProjection
        {
            Right = new Vector4(ViewportHdriBackground.Right, ViewportHdriBackground.TangentX),
            Up = new Vector4(ViewportHdriBackground.Up, ViewportHdriBackground.TangentY),
            Forward = new Vector4(ViewportHdriBackground.Forward, ViewportHdriBackground.Perspective ? 1 : 0),
            Eye = new Vector4(ViewportHdriBackground.Eye, ViewportHdriBackground.Exposure),
            Framing = new Vector4(hdri.X, hdri.Y, ViewportHdriBackground.GroundDomeRadius,
                ViewportHdriBackground.GroundProjectionEnabled ? 1 : 0),
            GroundProjection = ViewportHdriBackground.GroundProjection
        };
        // Called before the write so that _projection is non-null for the mapped-pointer store on
        // the next line.
        DescriptorBufferInfo projectionInfo = RequireHdriProjectionBuffer();
        *(HdriProjection*)_projection!.Allocation.MappedPointer = projection;

        // Only the image infos are kept; the backdrop values are already taken directly from
        // ViewportHdriBackground above.
        _drawHdri = TryGetHdriBackground(out _, out var environment, out var irradiance);
        if (!_drawHdri)
        {
            VulkanPipelineMaster.EnsureDummySampledTexture();
            // If no dummy texture or sampler is available, the descriptors are left as previously
            // written, but the projection block is already updated.
            if (VulkanPipelineMaster.DummySampledTexture is not { IsSampledReady: true } dummy ||
                VulkanPipelineMaster.SharedPerPipelineHdriSampler is not Sampler sampler)
                return;
            // Both image bindings point at the dummy view so the set stays fully written even
            // while only the gradient is drawn.
            environment = irradiance = new DescriptorImageInfo(sampler, dummy.View, ImageLayout.ShaderReadOnlyOptimal);
        }

        // These stack arrays and projectionInfo must stay alive until UpdateDescriptorSets reads
        // their addresses below.
        DescriptorImageInfo* images = stackalloc DescriptorImageInfo[] { environment, irradiance };
        WriteDescriptorSet* writes = stackalloc WriteDescriptorSet[3];
        // Bindings 0 and 1 take the environment and irradiance images, in the order declared in
        // the set layout.
        for (uint i = 0; i < 2; i++)
        {
            writes[i] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = _set,
                DstBinding = i,
                DescriptorCount = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                PImageInfo = &images[i]
            };
        }
        // Binding 2 is the uniform block, visible to both vertex and fragment stages per the
        // layout.
        writes[2] = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = _set,
            DstBinding = 2,
            DescriptorCount = 1,
            DescriptorType = DescriptorType.UniformBuffer,
            PBufferInfo = &projectionInfo
        };
        // Applies all three writes at once, with no descriptor copies.
        _vk.UpdateDescriptorSets(_device, 3, writes, 0, (CopyDescriptorSet*)null);
    }

    /// <summary>
    /// Records the background into the current frame's command buffer; the main render pass must
    /// be open. Does nothing until PrepareHdriBackground has built the pipeline.
    /// </summary>
    internal unsafe void DrawBackgroundGradient()
    {
        // Both the pipeline and the set must exist; otherwise nothing is recorded.
        if (MyPipeline is not { Handle: not 0 } pipeline || _set.Handle == 0)
            return;

        var backend = Graphics.Vulkan;
        // Records into the command buffer of the frame currently being built.
        CommandBuffer command = backend._commandBuffers[(int)backend._currentFrame];
        Graphics.GetBackgroundColor(out IwVector3f bottom, out IwVector3f top);
        // BottomColor.W = 1 selects the HDRI path in the shader; the gradient colours are pushed
        // either way.
        var constants = new BackgroundPushConstants
        {
            BottomColor = new Vector4(bottom.x, bottom.y, bottom.z, _drawHdri ? 1 : 0),
            TopColor = new Vector4(top.x, top.y, top.z, 1)
        };
        var extent = backend._swapchainExtent;
        // Viewport and scissor are dynamic state in this pipeline, so they must be set here,
        // covering the full swapchain extent with depth 0 to 1.
        var viewport = new Viewport(0, 0, extent.Width, extent.Height, 0, 1);
        var scissor = new Rect2D(new Offset2D(0, 0), extent);
        _vk.CmdSetViewport(command, 0, 1, &viewport);
        _vk.CmdSetScissor(command, 0, 1, &scissor);
        _vk.CmdBindPipeline(command, PipelineBindPoint.Graphics, pipeline);
        var set = _set;
        _vk.CmdBindDescriptorSets(command, PipelineBindPoint.Graphics, _layout, 0, 1, &set, 0, null);
        // Offset 0 and the fragment stage match the single push constant range in _layout.
        _vk.CmdPushConstants(command, _layout, ShaderStageFlags.FragmentBit, 0, (uint)sizeof(BackgroundPushConstants), &constants);
        // Six vertices form two triangles covering the screen; no vertex buffer is bound because
        // the vertex shader generates positions.
        _vk.CmdDraw(command, 6, 1, 0, 0);
        VulkanOverlayDiagnostics.IssuedDirect(Name, command, pipeline.Handle, false, 6);
    }

    /// <summary>
    /// Builds the set layout, pool, set and pipeline layout once, and the pipeline for the current
    /// render pass and sample count (rebuilt when either changes).
    /// </summary>
    public override unsafe void EnsurePipelineResources()
    {
        if (Graphics.Vulkan?._vk is null || Graphics.Vulkan._renderPass.Handle == 0)
            return;
        // Calls the base cleanup rather than this override, so only the pipeline is dropped; the
        // layout, pool, set and projection buffer survive a render pass or MSAA change.
        if (MyPipeline is { Handle: not 0 } &&
            (_renderPass != Graphics.Vulkan._renderPass.Handle || _samples != Graphics.Vulkan._msaaSamples))
            base.DeletePipelineResources();

        if (_setLayout.Handle == 0)
        {
            // Bindings 0 and 1 are sampled only in the fragment stage, while binding 2 is read by
            // both stages.
            DescriptorSetLayoutBinding* bindings = stackalloc DescriptorSetLayoutBinding[]
            {
                new() { Binding = 0, DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = ShaderStageFlags.FragmentBit },
                new() { Binding = 1, DescriptorType = DescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = ShaderStageFlags.FragmentBit },
                new() { Binding = 2, DescriptorType = DescriptorType.UniformBuffer, DescriptorCount = 1, StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit }
            };
            var layoutInfo = new DescriptorSetLayoutCreateInfo
            {
                SType = StructureType.DescriptorSetLayoutCreateInfo,
                BindingCount = 3,
                PBindings = bindings
            };
            VulkanRtBuffer.Check(_vk.CreateDescriptorSetLayout(_device, in layoutInfo, null, out _setLayout), "create background set layout");

            DescriptorPoolSize* sizes = stackalloc DescriptorPoolSize[]
            {
                new(DescriptorType.CombinedImageSampler, 2),
                new(DescriptorType.UniformBuffer, 1)
            };
            // The pool holds exactly one set, two combined image samplers and one uniform buffer,
            // matching the single allocation below.
            var poolInfo = new DescriptorPoolCreateInfo
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                MaxSets = 1,
                PoolSizeCount = 2,
                PPoolSizes = sizes
            };
            VulkanRtBuffer.Check(_vk.CreateDescriptorPool(_device, in poolInfo, null, out _pool), "create background descriptor pool");

            var setLayout = _setLayout;
            var allocateInfo = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _pool,
                DescriptorSetCount = 1,
                PSetLayouts = &setLayout
            };
            VulkanRtBuffer.Check(_vk.AllocateDescriptorSets(_device, in allocateInfo, out _set), "allocate background descriptor set");

            // One range at offset 0 covering BackgroundPushConstants, fragment stage only.
            var range = new PushConstantRange { StageFlags = ShaderStageFlags.FragmentBit, Size = (uint)sizeof(BackgroundPushConstants) };
            var pipelineLayoutInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 1,
                PSetLayouts = &setLayout,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &range
            };
            VulkanRtBuffer.Check(_vk.CreatePipelineLayout(_device, in pipelineLayoutInfo, null, out _layout), "create background pipeline layout");
        }

        // Reached after a fresh setup or with a still-valid pipeline; only a missing pipeline
        // continues to the build below.
        if (MyPipeline is { Handle: not 0 })
            return;

        ShaderModule vert = CreateShaderModule(LoadSpirv(Path.Combine("Shaders", "VulkanBackground.vert.spv")));
        ShaderModule frag = CreateShaderModule(LoadSpirv(Path.Combine("Shaders", "VulkanBackground.frag.spv")));
        try
        {
            var stages = stackalloc PipelineShaderStageCreateInfo[] { CreateStandardVertexStage(vert), CreateStandardFragmentStage(frag) };
            // Empty vertex input state, because positions are generated in the shader.
            var vertexInput = new PipelineVertexInputStateCreateInfo { SType = StructureType.PipelineVertexInputStateCreateInfo };
            var inputAssembly = CreateStandardInputAssembly();
            // Only counts are given; the actual viewport and scissor come from dynamic state at
            // draw time.
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                ScissorCount = 1
            };
            var rasterizer = CreateStandardRasterizer();
            var multisampling = CreateStandardMultiSampling();
            // No depth test or write: the background lies behind everything drawn after it.
            var depthStencil = CreateStandardDepthStencil(depthTestEnable: false, depthWriteEnable: false);
            // Blending stays disabled, so the background overwrites all four channels of the
            // colour attachment.
            var blendAttachment = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit |
                                 ColorComponentFlags.BBit | ColorComponentFlags.ABit
            };
            var blend = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 1,
                PAttachments = &blendAttachment
            };
            var dynamicStates = stackalloc DynamicState[] { DynamicState.Viewport, DynamicState.Scissor };
            var dynamicInfo = new PipelineDynamicStateCreateInfo
            {
                SType = StructureType.PipelineDynamicStateCreateInfo,
                DynamicStateCount = 2,
                PDynamicStates = dynamicStates
            };
            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizer,
                PMultisampleState = &multisampling,
                PDepthStencilState = &depthStencil,
                PColorBlendState = &blend,
                PDynamicState = &dynamicInfo,
                Layout = _layout,
                RenderPass = Graphics.Vulkan._renderPass,
                Subpass = 0
            };
            // No pipeline cache is used; a failed result is passed to Check with this label.
            VulkanRtBuffer.Check(_vk.CreateGraphicsPipelines(_device, default, 1, in pipelineInfo, null, out Silk.NET.Vulkan.Pipeline created),
                "create background pipeline");
            MyPipeline = created;
            // Records what the pipeline was built against, for the rebuild test at the top of this
            // method.
            _renderPass = Graphics.Vulkan._renderPass.Handle;
            _samples = Graphics.Vulkan._msaaSamples;
            ResourcesAreInitized = true;
        }
        finally
        {
            // Shader modules are destroyed whether or not creation succeeded; a built pipeline no
            // longer needs them.
            _vk.DestroyShaderModule(_device, vert, null);
            _vk.DestroyShaderModule(_device, frag, null);
        }
    }

    /// <summary>
    /// Releases the pipeline and everything it binds; the next PrepareHdriBackground rebuilds them.
    /// </summary>
    public override unsafe void DeletePipelineResources()
    {
        base.DeletePipelineResources();
        // Without a Vulkan API object, the descriptor objects and projection buffer are left as
        // they are.
        if (Graphics.Vulkan?._vk is null)
            return;
        if (_layout.Handle != 0)
            _vk.DestroyPipelineLayout(_device, _layout, null);
        if (_pool.Handle != 0)
            _vk.DestroyDescriptorPool(_device, _pool, null);
        if (_setLayout.Handle != 0)
            _vk.DestroyDescriptorSetLayout(_device, _setLayout, null);
        _layout = default;
        _pool = default;
        // The set is only cleared, not freed; destroying its pool above releases it.
        _set = default;
        _setLayout = default;
        // Disposing the projection buffer makes the next RequireHdriProjectionBuffer call allocate
        // a fresh one.
        _projection?.Dispose();
        _projection = null;
    }
}
