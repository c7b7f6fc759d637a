/*
 * Builds a Vulkan graphics pipeline that draws vertex-colored geometry with alpha blending and
 * depth testing, and publishes the most recently constructed instance as a static singleton.
 * EnsurePipelineResources loads two precompiled SPIR-V shaders and turns them into modules. It
 * then describes the fixed-function state, sized to the current swapchain extent, and caches the
 * result in MyPipeline. It needs _vk, the render pass and the shared pipeline layout to exist, and
 * does nothing once a non-zero handle is cached, so a rebuild needs that handle cleared first.
 */
using Silk.NET.Vulkan;
using System;
using System.IO;

namespace Teltazo.OpenGL
{
    internal sealed class ColoredVerticesPipeline : VulkanPipeline
    {
        /// <summary>
        /// Overwritten by each constructor call; Instance only suppresses the nullable warning, so
        /// reading it before any construction gives null rather than throwing.
        /// </summary>
        private static ColoredVerticesPipeline? _instance;
        public static ColoredVerticesPipeline Instance => _instance!;
        /// <summary>
        /// The effect name is the enum member's name, "ColoredVertices", not its numeric value.
        /// </summary>
        public ColoredVerticesPipeline():base(nameof(BuiltInVulkanEffects.ColoredVertices))
        { 
            _instance = this;
        }
      
        private byte[] GetVertexShaderSPIRV()
        {
            // Precompiled SPIR-V bytecode - compiled from ColoredVertices.vert.
            string shaderFolder = Path.Combine("Shaders", "ColoredVertices.vert.spv");
            // The path is relative, so where the file is found depends on how LoadSpirv resolves
            // it; showErrorDialog asks LoadSpirv to surface a load failure.
            return LoadSpirv(shaderFolder, showErrorDialog: true);
        }

        private byte[] GetFragmentShaderSPIRV()
        {
            // Precompiled SPIR-V bytecode - compiled from ColoredVertices.frag.
            string shaderFolder = Path.Combine("Shaders", "ColoredVertices.frag.spv");
            return LoadSpirv(shaderFolder, showErrorDialog: true);
        }

        public unsafe override void EnsurePipelineResources()
        {
            // Without a device-level API there is no Vulkan context to build against, so the call
            // silently leaves MyPipeline unset.
            if (_vk == null)
                return;
            // Makes the call idempotent: per-frame or per-draw callers can invoke it freely, and
            // only the first call with a live device pays the build cost.
            if (MyPipeline is { Handle: not 0 })
                return;

            ShaderModule vert = CreateShaderModule(GetVertexShaderSPIRV());
            ShaderModule frag = CreateShaderModule(GetFragmentShaderSPIRV());

            var vs = CreateStandardVertexStage(vert);
            var fs = CreateStandardFragmentStage(frag);
            // Stack memory stays valid until the method returns, which is long enough because the
            // create info below only holds raw pointers to these stages.
            var stages = stackalloc PipelineShaderStageCreateInfo[] { vs, fs };

            var attrs = stackalloc VertexInputAttributeDescription[3];
            var bind = stackalloc VertexInputBindingDescription[1];
            var vi = CreatePointNormalUVVertexInputCreateInfo(attrs, bind);
            // The helper still fills all three attribute slots and the binding, so the buffers
            // stay sized for three; lowering the count alone is what makes Vulkan read fewer.
            vi.VertexAttributeDescriptionCount = 2; // only position (0) and normal/tint (1)

            var ia = CreateStandardInputAssembly();

            // Viewport / scissor
            Viewport viewport = new Viewport { X = 0, Y = 0, Width = Graphics.Vulkan._swapchainExtent.Width, Height = Graphics.Vulkan._swapchainExtent.Height, MinDepth = 0f, MaxDepth = 1f };
            // No dynamic state is set on the pipeline, so this viewport and scissor are baked in;
            // after a swapchain resize the pipeline must be destroyed and rebuilt to match the new
            // extent.
            Rect2D scissor = new Rect2D { Offset = { X = 0, Y = 0 }, Extent = Graphics.Vulkan._swapchainExtent };
            var vp = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };

            var rs = CreateStandardRasterizer();
            var ms = CreateStandardMultiSampling();
            // Depth testing is on, so colored geometry is hidden behind nearer surfaces already in
            // the depth buffer.
            var ds = CreateSolidSectionDepthStencil(depthTestEnable: true);

            // Alpha blending
            var cba = new PipelineColorBlendAttachmentState
            {
                ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                BlendEnable = true,
                SrcColorBlendFactor = BlendFactor.SrcAlpha,
                DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = BlendOp.Add,
                SrcAlphaBlendFactor = BlendFactor.One,
                DstAlphaBlendFactor = BlendFactor.OneMinusSrcAlpha,
                AlphaBlendOp = BlendOp.Add
            };

            // One attachment state, because the color blend count must equal the color attachment
            // count of subpass 0 of the render pass.
            var cb = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                LogicOpEnable = false,
                AttachmentCount = 1,
                PAttachments = &cba
            };

            // Every P* field points at a local on this stack frame, so the struct is only usable
            // inside this method call.
            var gp = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = stages,
                PVertexInputState = &vi,
                PInputAssemblyState = &ia,
                PViewportState = &vp,
                PRasterizationState = &rs,
                PMultisampleState = &ms,
                PDepthStencilState = &ds,
                PColorBlendState = &cb,
                Layout = VulkanPipelineMaster.RequireSharedPipelineLayout(),
                RenderPass = Graphics.Vulkan._renderPass,
                Subpass = 0
            };

            // Vulkan copies what it needs during creation, so the stack data pointed to by gp can
            // go away afterwards.
            var result = CreateGraphicsPipeline(in gp, out Pipeline pipeline);
            if (result != Result.Success)
                throw new Exception($"Failed to create HDRI graphics pipeline: {result}");

            // Cached only after success, which keeps the handle check above meaningful.
            MyPipeline = pipeline;

            // Clean up modules
            _vk.DestroyShaderModule(_device, vert, null);
            // Shader modules are needed only while the pipeline is being created; destroying them
            // afterwards leaves the pipeline usable.
            _vk.DestroyShaderModule(_device, frag, null);
        }
    }
}
