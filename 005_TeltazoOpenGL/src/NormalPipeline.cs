/*
 * Builds the "Normal" Vulkan graphics pipeline from the Normal SPIR-V shaders, the first time it
 * is needed. It draws filled, unculled triangle lists with alpha blending. It uses the same vertex
 * layout helper as the position-normal-UV pipelines but lets Vulkan read only the first two
 * attributes. EnsurePipelineResources is safe to call before each draw: it does nothing when there
 * is no Vulkan API object or a pipeline handle already exists. The layout from
 * VulkanPipelineMaster and the main render pass from Graphics.Vulkan must be ready before the
 * first call that builds the pipeline.
 */
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL
{
    internal sealed class NormalPipeline : VulkanPipeline
    {
        /// <summary>
        /// Overwritten by each construction; Instance is null until a NormalPipeline has been
        /// constructed.
        /// </summary>
        private static NormalPipeline _instance;

        public static NormalPipeline Instance => _instance;

        public NormalPipeline() : base("Normal")
        {
            _instance = this;
        }

        private byte[] GetVertexShaderSPIRV()
        {
            string path = Path.Combine("Shaders", "Normal.vert.spv");
            return LoadSpirv(path, true);
        }

        private byte[] GetFragmentShaderSPIRV()
        {
            string path = Path.Combine("Shaders", "Normal.frag.spv");
            return LoadSpirv(path, true);
        }

        public override unsafe void EnsurePipelineResources()
        {
            if (_vk == null)
                return;

            // A zero handle is treated as not built, which leads to a rebuild.
            if (MyPipeline is not null && MyPipeline.Value.Handle != 0UL)
                return;

            var vertModule = CreateShaderModule(GetVertexShaderSPIRV());
            var fragModule = CreateShaderModule(GetFragmentShaderSPIRV());
            var vertStage = CreateStandardVertexStage(vertModule);
            var fragStage = CreateStandardFragmentStage(fragModule);
            // These stack buffers and the address-taken locals only need to last until
            // CreateGraphicsPipeline returns, because Vulkan does not keep them after that call.
            var stages = stackalloc PipelineShaderStageCreateInfo[] { vertStage, fragStage };

            var attrib = stackalloc VertexInputAttributeDescription[3];
            var bind = stackalloc VertexInputBindingDescription[1];
            var vertexInput = CreatePointNormalUVVertexInputCreateInfo(attrib, bind);
            // Lowering the count after the helper runs means Vulkan reads only attrib[0] and
            // attrib[1]; the third slot remains in the buffer but is ignored.
            vertexInput.VertexAttributeDescriptionCount = 2u; // position + normal only

            var inputAssembly = CreateStandardInputAssembly(PrimitiveTopology.TriangleList);

            // Without dynamic state, the viewport and scissor keep the swapchain size that was
            // current when the pipeline was built, for example 800x600 with depth range 0 to 1.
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

            // The color is src*srcAlpha + dst*(1-srcAlpha) and the alpha is srcAlpha +
            // dstAlpha*(1-srcAlpha); a white fragment at alpha 0.25 over black gives 0.25 in each
            // channel.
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

            // If creation fails, the result code goes into the exception and MyPipeline keeps its
            // old value, so a later call retries the build.
            Result res = CreateGraphicsPipeline(pipelineInfo, out Pipeline pipeline);
            if (res != Result.Success)
                throw new Exception($"Failed to create Normal graphics pipeline: {res}");

            MyPipeline = pipeline;

            // The modules are released after a successful build, since the pipeline no longer
            // needs them.
            _vk.DestroyShaderModule(_device, vertModule, null);
            _vk.DestroyShaderModule(_device, fragModule, null);
        }
    }
}
