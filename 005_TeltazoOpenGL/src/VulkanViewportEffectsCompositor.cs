/*
 * Records a full-screen fragment pass that composites viewport effects from a ground storage
 * buffer, two HDRI image samplers and an HDRI projection uniform. Prepare rebuilds the Vulkan
 * objects whenever the backend's render pass or MSAA sample count differs from the values they
 * were built with. It then rewrites the one descriptor set and fills the background fields of the
 * push constants. Draw binds that set, pushes the constants and issues six vertices, but records
 * nothing until Prepare has created a pipeline. Create and Dispose share the handle fields, and
 * Dispose zeroes them so that a later Prepare can build them again.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Silk.NET.Vulkan;

namespace Teltazo.OpenGL;

internal sealed class VulkanViewportEffectsCompositor : IDisposable
{
    private readonly VulkanBackend _backend;
    private DescriptorSetLayout _setLayout;
    private DescriptorPool _pool;
    /// <summary>
    /// The only descriptor set, allocated from _pool. It is released when the pool is destroyed, so
    /// Dispose just clears it.
    /// </summary>
    private DescriptorSet _set;
    private PipelineLayout _layout;
    private Pipeline _pipeline;
    /// <summary>
    /// The render pass handle and sample count the current pipeline was built against. Prepare
    /// compares them with the backend's values to detect a stale pipeline.
    /// </summary>
    private ulong _renderPass;
    private SampleCountFlags _samples;

    internal VulkanViewportEffectsCompositor(VulkanBackend backend)
    {
        _backend = backend;
    }




    /// <summary>
    /// Must run before Draw, because it creates the pipeline on first use and points every binding
    /// of the set at this frame's inputs. The caller's constants are updated in place so that Draw
    /// can push the same values.
    /// </summary>
    internal unsafe void Prepare(
        VulkanRtBuffer ground,
        ref ViewportEffectsCompositePushConstants constants)
    {
        var v = _backend._vk;
        // A pipeline is tied to its render pass and rasterization sample count. If MSAA goes from
        // 4 samples to 1, for example, everything is destroyed here and rebuilt by Create with the
        // new count.
        if (_pipeline.Handle != 0 &&
            (_renderPass != _backend._renderPass.Handle || _samples != _backend._msaaSamples))
            Dispose();
        if (_pipeline.Handle == 0)
            Create();

        // The two image infos sit next to each other on the stack, and the writes for bindings 1
        // and 2 point at them by index.
        Span<DescriptorImageInfo> source = stackalloc DescriptorImageInfo[2];
        if (BackgroundPipeline.Instance.TryGetHdriBackground(
                out var background,
                out var environment,
                out var irradiance))
        {
            source[0] = environment;
            source[1] = irradiance;
            // W is 1 on this path and 0 on the fallback path, so the pushed constants tell the two
            // cases apart.
            constants.BottomColor = new(background.Environment.X, background.Environment.Y, 0, 1);
            constants.BackgroundRight = background.Right;
            constants.BackgroundUp = background.Up;
            constants.BackgroundForward = background.Forward;
        }
        else
        {
            constants.BottomColor.W = 0;
            // Bindings 1 and 2 still need valid image descriptors without an HDRI, so both point
            // at the shared dummy texture with the shared HDRI sampler.
            VulkanPipelineMaster.EnsureDummySampledTexture();
            VulkanPipelineMaster.EnsureSharedSamplers();
            var dummy = VulkanPipelineMaster.DummySampledTexture;
            // Throws if the dummy texture could not be created or is not yet sampled-ready. The
            // pipeline exists by this point and stays alive for the next call.
            if (dummy?.IsSampledReady != true)
                throw new InvalidOperationException(
                    "Ground compositor fallback texture is unavailable.");
            source[0] = new()
            {
                Sampler = VulkanPipelineMaster.SharedPerPipelineHdriSampler!.Value,
                ImageView = dummy.View,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal
            };
            source[1] = new()
            {
                Sampler = VulkanPipelineMaster.SharedPerPipelineHdriSampler!.Value,
                ImageView = dummy.View,
                ImageLayout = ImageLayout.ShaderReadOnlyOptimal
            };
        }
        // Offset stays 0, so the binding covers the whole ground buffer.
        var groundInfo = new DescriptorBufferInfo
        {
            Buffer = ground.Buffer,
            Range = ground.Size
        };

        // The projection uniform is bound on both paths, with or without an HDRI.
        var hdriUniform = BackgroundPipeline.Instance.RequireHdriProjectionBuffer();

        Span<WriteDescriptorSet> writes = stackalloc WriteDescriptorSet[4];
        writes[0] = new()
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = _set,
            DstBinding = 0,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            PBufferInfo = &groundInfo
        };
        // With i at 0 and 1 this fills writes 1 and 2 for bindings 1 and 2. Each write points
        // sizeof(DescriptorImageInfo) times i bytes past source[0]. The stack memory does not
        // move, so the raw pointer stays valid until UpdateDescriptorSets.
        for (uint i = 0; i < 2; i++)
            writes[(int)i + 1] = new()
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = _set,
                DstBinding = i + 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                DescriptorCount = 1,
                PImageInfo = (DescriptorImageInfo*)
                    ((nint)Unsafe.AsPointer(ref source[0]) +
                     (nint)(i * sizeof(DescriptorImageInfo)))
            };
        writes[3] = new()
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = _set,
            DstBinding = 3,
            DescriptorType = DescriptorType.UniformBuffer,
            DescriptorCount = 1,
            PBufferInfo = &hdriUniform
        };
        // All four bindings are written in one call. groundInfo, hdriUniform and source are locals
        // that stay alive through it.
        v.UpdateDescriptorSets(_backend._device, 4, writes, 0, (CopyDescriptorSet*)null);
    }

    internal unsafe void Draw(
        CommandBuffer command,
        in ViewportEffectsCompositePushConstants constants)
    {
        // There is no pipeline if Prepare never ran or Dispose has run since.
        if (_pipeline.Handle == 0) return;
        var v = _backend._vk;
        var extent = _backend._swapchainExtent;
        // Viewport and scissor are dynamic states, so following the swapchain extent each frame
        // needs no pipeline rebuild.
        var viewport = new Viewport(0, 0, extent.Width, extent.Height, 0, 1);
        var scissor = new Rect2D(new(0, 0), extent);
        v.CmdSetViewport(command, 0, 1, &viewport);
        v.CmdSetScissor(command, 0, 1, &scissor);
        v.CmdBindPipeline(command, PipelineBindPoint.Graphics, _pipeline);
        v.CmdBindDescriptorSets(command, PipelineBindPoint.Graphics, _layout, 0, 1,
            in _set, 0, null);
        // An in parameter has no address to take, so a local copy supplies the pointer for the
        // push.
        var c = constants;
        v.CmdPushConstants(command, _layout, ShaderStageFlags.FragmentBit, 0,
            (uint)sizeof(ViewportEffectsCompositePushConstants), &c);
        // No vertex buffer is bound, and the vertex input state is empty. With the triangle-list
        // topology, six vertices make two triangles whose positions come from the vertex shader.
        v.CmdDraw(command, 6, 1, 0, 0);
        VulkanOverlayDiagnostics.IssuedDirect(
            "ViewportEffectsComposite",
            command,
            _pipeline.Handle,
            false,
            6,
            1,
            0);
    }

    /// <summary>
    /// Builds, in dependency order, the set layout, the descriptor pool, the set, the pipeline
    /// layout and then the pipeline. If any step throws, the catch releases whatever already
    /// exists.
    /// </summary>
    private unsafe void Create()
    {
        var v = _backend._vk;
        var d = _backend._device;
        ShaderModule vert = default, frag = default;
        // The ANSI entry-point name is shared by both stages and freed in finally.
        var entry = Marshal.StringToHGlobalAnsi("main");
        try
        {


            // Binding 0 is the storage buffer, bindings 1 and 2 are image samplers and binding 3
            // is the uniform, all fragment-only. This layout must match the four writes made in
            // Prepare.
            Span<DescriptorSetLayoutBinding> bindings = stackalloc DescriptorSetLayoutBinding[4];
            bindings[0] = new()
            {
                Binding = 0,
                DescriptorType = DescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };
            for (uint i = 1; i < 3; i++)
                bindings[(int)i] = new()
                {
                    Binding = i,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    StageFlags = ShaderStageFlags.FragmentBit
                };
            bindings[3] = new()
            {
                Binding = 3,
                DescriptorType = DescriptorType.UniformBuffer,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.FragmentBit
            };
            fixed (DescriptorSetLayoutBinding* pBindings = bindings)
            {
                var layout = new DescriptorSetLayoutCreateInfo
                {
                    SType = StructureType.DescriptorSetLayoutCreateInfo,
                    BindingCount = (uint)bindings.Length,
                    PBindings = pBindings
                };
                VulkanRtBuffer.Check(
                    v.CreateDescriptorSetLayout(d, in layout, null, out _setLayout),
                    "create catcher set layout");
            }

            // The sizes cover exactly one set: one storage buffer, two samplers and one uniform.
            // With MaxSets at 1, a second allocation from this pool would fail.
            Span<DescriptorPoolSize> sizes =
            [
                new(DescriptorType.StorageBuffer, 1),
                new(DescriptorType.CombinedImageSampler, 2),
                new(DescriptorType.UniformBuffer, 1)
            ];
            fixed (DescriptorPoolSize* pSizes = sizes)
            {
                var pool = new DescriptorPoolCreateInfo
                {
                    SType = StructureType.DescriptorPoolCreateInfo,
                    MaxSets = 1,
                    PoolSizeCount = (uint)sizes.Length,
                    PPoolSizes = pSizes
                };
                VulkanRtBuffer.Check(
                    v.CreateDescriptorPool(d, in pool, null, out _pool),
                    "create catcher descriptor pool");
            }

            // Copied to a local so its address can be taken for both the allocation and the
            // pipeline layout.
            var layoutHandle = _setLayout;
            var ai = new DescriptorSetAllocateInfo
            {
                SType = StructureType.DescriptorSetAllocateInfo,
                DescriptorPool = _pool,
                DescriptorSetCount = 1,
                PSetLayouts = &layoutHandle
            };
            VulkanRtBuffer.Check(
                v.AllocateDescriptorSets(d, in ai, out _set),
                "allocate catcher descriptor");

            // Offset 0 and the full struct size, matching the single push in Draw.
            var range = new PushConstantRange
            {
                StageFlags = ShaderStageFlags.FragmentBit,
                Size = (uint)sizeof(ViewportEffectsCompositePushConstants)
            };
            var layoutInfo = new PipelineLayoutCreateInfo
            {
                SType = StructureType.PipelineLayoutCreateInfo,
                SetLayoutCount = 1,
                PSetLayouts = &layoutHandle,
                PushConstantRangeCount = 1,
                PPushConstantRanges = &range
            };
            VulkanRtBuffer.Check(
                v.CreatePipelineLayout(d, in layoutInfo, null, out _layout),
                "create catcher pipeline layout");

            // The shader modules are needed only while the pipeline is created, and finally
            // destroys them on success or failure.
            vert = Module("VulkanBackground.vert.spv");
            frag = Module("VulkanViewportEffects.frag.spv");
            Span<PipelineShaderStageCreateInfo> stages =
            [
                new()
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.VertexBit,
                    Module = vert,
                    PName = (byte*)entry
                },
                new()
                {
                    SType = StructureType.PipelineShaderStageCreateInfo,
                    Stage = ShaderStageFlags.FragmentBit,
                    Module = frag,
                    PName = (byte*)entry
                }
            ];
            var vertexInput = new PipelineVertexInputStateCreateInfo
            {
                SType = StructureType.PipelineVertexInputStateCreateInfo
            };
            var input = new PipelineInputAssemblyStateCreateInfo
            {
                SType = StructureType.PipelineInputAssemblyStateCreateInfo,
                Topology = PrimitiveTopology.TriangleList
            };
            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                ScissorCount = 1
            };
            var raster = new PipelineRasterizationStateCreateInfo
            {
                SType = StructureType.PipelineRasterizationStateCreateInfo,
                PolygonMode = PolygonMode.Fill,
                CullMode = CullModeFlags.None,
                FrontFace = FrontFace.CounterClockwise,
                LineWidth = 1
            };
            var multisample = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = _backend._msaaSamples
            };
            // Left zeroed, so depth testing and depth writes are off.
            var depth = new PipelineDepthStencilStateCreateInfo
            {
                SType = StructureType.PipelineDepthStencilStateCreateInfo
            };
            // Blending is off and all four channels are written, so the pass overwrites the
            // target's color.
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
            Span<DynamicState> dynamic = [DynamicState.Viewport, DynamicState.Scissor];
            fixed (DynamicState* pDynamic = dynamic)
            {
                var dynamicInfo = new PipelineDynamicStateCreateInfo
                {
                    SType = StructureType.PipelineDynamicStateCreateInfo,
                    DynamicStateCount = (uint)dynamic.Length,
                    PDynamicStates = pDynamic
                };
                fixed (PipelineShaderStageCreateInfo* stagePointer = stages)
                {
                    var create = new GraphicsPipelineCreateInfo
                    {
                        SType = StructureType.GraphicsPipelineCreateInfo,
                        StageCount = (uint)stages.Length,
                        PStages = stagePointer,
                        PVertexInputState = &vertexInput,
                        PInputAssemblyState = &input,
                        PViewportState = &viewportState,
                        PRasterizationState = &raster,
                        PMultisampleState = &multisample,
                        PDepthStencilState = &depth,
                        PColorBlendState = &blend,
                        PDynamicState = &dynamicInfo,
                        Layout = _layout,
                        RenderPass = _backend._renderPass
                    };
                    var createResult = v.CreateGraphicsPipelines(
                        d, default, 1, in create, null, out _pipeline);
                    // The result is reported together with the render pass before Check throws on
                    // failure.
                    VulkanOverlayDiagnostics.PipelineCreationFailed(
                        "Viewport catcher compositor", createResult, create.RenderPass);
                    VulkanRtBuffer.Check(createResult, "create catcher compositor");
                }
            }

            // Recorded only after every step succeeds, so a failed build leaves Prepare free to
            // try again.
            _renderPass = _backend._renderPass.Handle;
            _samples = _backend._msaaSamples;
        }
        catch
        {
            // Destroys the objects already created and clears their handles, and the exception is
            // rethrown. A partial set of handles never stays live.
            Dispose();
            throw;
        }
        finally
        {
            if (vert.Handle != 0) v.DestroyShaderModule(d, vert, null);
            if (frag.Handle != 0) v.DestroyShaderModule(d, frag, null);
            Marshal.FreeHGlobal(entry);
        }
    }

    private unsafe ShaderModule Module(string name)
    {
        // The SPIR-V is read from the Shaders folder, and CodeSize is its length in bytes.
        var bytes = VulkanPipeline.LoadSpirv(Path.Combine("Shaders", name), true);
        fixed (byte* pBytes = bytes)
        {
            var create = new ShaderModuleCreateInfo
            {
                SType = StructureType.ShaderModuleCreateInfo,
                CodeSize = (nuint)bytes.LongLength,
                PCode = (uint*)pBytes
            };
            VulkanRtBuffer.Check(
                _backend._vk.CreateShaderModule(_backend._device, in create, null, out var module),
                "create catcher shader");
            return module;
        }
    }

    /// <summary>
    /// Destroys the pipeline before its layout, and the pool before the set layout. Every handle is
    /// checked for zero and reset afterwards, so repeated calls are harmless and Prepare can
    /// rebuild.
    /// </summary>
    public unsafe void Dispose()
    {
        var v = _backend._vk;
        var d = _backend._device;
        if (_pipeline.Handle != 0) v.DestroyPipeline(d, _pipeline, null);
        if (_layout.Handle != 0) v.DestroyPipelineLayout(d, _layout, null);
        if (_pool.Handle != 0) v.DestroyDescriptorPool(d, _pool, null);
        if (_setLayout.Handle != 0) v.DestroyDescriptorSetLayout(d, _setLayout, null);
        _pipeline = default;
        _layout = default;
        _pool = default;
        _set = default;
        _setLayout = default;
    }
}
