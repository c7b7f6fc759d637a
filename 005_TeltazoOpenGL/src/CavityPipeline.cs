/*
 * Builds the "Cavity" Vulkan graphics pipeline from the Cavity vertex and fragment SPIR-V shaders,
 * the first time it is needed. The pipeline draws filled triangle lists with no culling and alpha
 * blending, using the vertex input from CreatePointNormalUVVertexInputCreateInfo.
 * EnsurePipelineResources can be called before every draw, since it returns early when the Vulkan
 * API object is missing or a pipeline handle already exists. Draws recorded elsewhere must use the
 * layout shared through VulkanPipelineMaster and the main render pass this pipeline is created
 * against.
 */
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL
{
    internal sealed class CavityPipeline : VulkanPipeline
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed pipeline and
        /// is null before any construction.
        /// </summary>
        private static CavityPipeline _instance;

        public static CavityPipeline Instance => _instance;

        public CavityPipeline() : base("Cavity")
        {
            _instance = this;
        }

        private byte[] GetVertexShaderSPIRV()
        {
            string path = Path.Combine("Shaders", "Cavity.vert.spv");
            return LoadSpirv(path, true);
        }

        private byte[] GetFragmentShaderSPIRV()
        {
            string path = Path.Combine("Shaders", "Cavity.frag.spv");
            return LoadSpirv(path, true);
        }

        public override unsafe void EnsurePipelineResources()
        {
            if (_vk == null)
                return;

            // A pipeline that is present but holds a zero handle counts as not built, so it is
            // created again.
            if (MyPipeline is not null && MyPipeline.Value.Handle != 0UL)
                return;

            var vertModule = CreateShaderModule(GetVertexShaderSPIRV());
            var fragModule = CreateShaderModule(GetFragmentShaderSPIRV());
            var vertStage = CreateStandardVertexStage(vertModule);
            var fragStage = CreateStandardFragmentStage(fragModule);
            // The stage array, the attribute and binding buffers and the address-taken locals
            // below all live in this stack frame; this is sufficient because Vulkan reads them
            // only during the CreateGraphicsPipeline call.
            var stages = stackalloc PipelineShaderStageCreateInfo[] { vertStage, fragStage };

            var attrib = stackalloc VertexInputAttributeDescription[3];
            var bind = stackalloc VertexInputBindingDescription[1];
            var vertexInput = CreatePointNormalUVVertexInputCreateInfo(attrib, bind);

            var inputAssembly = CreateStandardInputAssembly(PrimitiveTopology.TriangleList);

            // No dynamic state is declared, so the viewport and scissor are fixed from the
            // swapchain extent at creation time; a 1920x1080 extent gives a fixed 1920x1080
            // viewport with depth range 0 to 1.
            var viewport = new Viewport
            {
                X = 0,
                Y = 0,
                Width = Graphics.Vulkan._swapchainExtent.Width,
                Height = Graphics.Vulkan._swapchainExtent.Height,
                MinDepth = 0,
                MaxDepth = 1
            };

            var scissor = new Rect2D
            {
                Offset = new Offset2D { X = 0, Y = 0 },
                Extent = Graphics.Vulkan._swapchainExtent
            };

            var viewportState = new PipelineViewportStateCreateInfo
            {
                SType = StructureType.PipelineViewportStateCreateInfo,
                ViewportCount = 1,
                PViewports = &viewport,
                ScissorCount = 1,
                PScissors = &scissor
            };

            var rasterizer = CreateStandardRasterizer(CullModeFlags.None, PolygonMode.Fill, true);
            var multisampling = CreateStandardMultiSampling();
            var depthStencil = CreateSolidSectionDepthStencil(true);

            // Source-over blending: color = src*srcAlpha + dst*(1-srcAlpha) and alpha = srcAlpha +
            // dstAlpha*(1-srcAlpha); for example, red at alpha 0.5 over black gives red 0.5.
            var colorBlendAttachment = new PipelineColorBlendAttachmentState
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

            var colorBlending = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                LogicOpEnable = false,
                AttachmentCount = 1,
                PAttachments = &colorBlendAttachment
            };

            var pipelineInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2u,
                PStages = stages,
                PVertexInputState = &vertexInput,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizer,
                PMultisampleState = &multisampling,
                PDepthStencilState = &depthStencil,
                PColorBlendState = &colorBlending,
                Layout = VulkanPipelineMaster.RequireSharedPipelineLayout(),
                RenderPass = Graphics.Vulkan._renderPass,
                Subpass = 0u
            };

            // On failure the exception carries the Vulkan result and MyPipeline stays unset, so
            // the next call tries again.
            Result res = CreateGraphicsPipeline(pipelineInfo, out Pipeline pipeline);
            if (res != Result.Success)
                throw new Exception($"Failed to create Cavity graphics pipeline: {res}");

            MyPipeline = pipeline;

            // Shader modules are needed only while the pipeline is being created, so both are
            // destroyed once it exists.
            _vk.DestroyShaderModule(_device, vertModule, null);
            _vk.DestroyShaderModule(_device, fragModule, null);
        }
    }
}
