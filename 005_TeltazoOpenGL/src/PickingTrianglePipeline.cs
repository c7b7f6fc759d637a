/*
 * Builds the Vulkan graphics pipeline that writes object IDs into the picking render pass, and
 * serves as the base for the point and line pickers. EnsurePipelineResources gets both SPIR-V
 * shaders through virtual getters, so subclasses change only shaders and draw calls. It then bakes
 * in the viewport, rasterizer, depth state and two red-only color attachments before creating the
 * pipeline. A flag makes the build run once until DeletePipelineResources clears it.
 */
using System;
using System.IO;
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL
{
    public class PickingTrianglePipeline : VulkanPipeline
    {
        /// <summary>
        /// Set only by the parameterless constructor. It stays null until that constructor runs,
        /// and the last such object built wins.
        /// </summary>
        private static PickingTrianglePipeline _instance;
        /// <summary>
        /// True once MyPipeline holds a pipeline created by EnsurePipelineResources. Cleared on
        /// deletion so the next call rebuilds.
        /// </summary>
        protected bool _pickingInitialized;

        public static PickingTrianglePipeline Instance => _instance;

        /// <summary>
        /// Used by subclasses. It leaves the static Instance untouched, so building a point or line
        /// picker never replaces the triangle picker.
        /// </summary>
        public PickingTrianglePipeline(string name) : base(name)
        {
        }

        public PickingTrianglePipeline() : base("PickingTriangle")
        {
            // Publishes this object as the shared triangle picker that Instance returns.
            _instance = this;
        }

        // Virtual methods - overridden by data-type-specific subclasses
        public virtual byte[] GetPickingVertexShaderSPIRV() => LoadSpirv(Path.Combine("Shaders", "PickingTriangle.vert.spv"));
        /// <summary>
        /// Both getters are called once per build, vertex first. Overrides must return valid
        /// SPIR-V, or module creation fails before the pipeline exists.
        /// </summary>
        public virtual byte[] GetPickingFragmentShaderSPIRV() => LoadSpirv(Path.Combine("Shaders", "PickingTriangle.frag.spv"));

        public override void DeletePipelineResources()
        {
            base.DeletePipelineResources();
            // Clearing the flag after base cleanup lets the next EnsurePipelineResources call
            // create the pipeline again.
            _pickingInitialized = false;
        }

        public override unsafe void EnsurePipelineResources()
        {
            // This makes repeated calls a no-op. It also skips the build while no Vulkan API
            // object is set.
            if (_vk is null || _pickingInitialized) return;

            // Load SPIR-V shaders (virtual methods - subclasses override for specialized shaders)
            var vertShaderSPV = GetPickingVertexShaderSPIRV();
            var fragShaderSPV = GetPickingFragmentShaderSPIRV();
            var vertShaderModule = CreateShaderModule(vertShaderSPV);
            var fragShaderModule = CreateShaderModule(fragShaderSPV);

            // Shader stages
            var shaderStages = stackalloc PipelineShaderStageCreateInfo[2]
            {
                CreateStandardVertexStage(vertShaderModule),
                CreateStandardFragmentStage(fragShaderModule)
            };

            // The choice is made by exact subclass checks. A new expanded picker gets
            // storage-fetch input only if it is added here.
            bool usesStorageFetchVertex =
                this is PickingFlatPointPipeline ||
                this is PickingRoundedLinePipeline ||
                this is PickingCylindricalLinePipeline;

            // Vertex input state — specialized pickers expand one packed primitive per draw instance.
            VertexInputAttributeDescription* attributeDescriptions = stackalloc VertexInputAttributeDescription[3];
            VertexInputBindingDescription* bindingDescription = stackalloc VertexInputBindingDescription[1];

            // The stack buffers are filled only on the attribute path. The storage-fetch path
            // needs neither buffer.
            var vertexInputInfo = usesStorageFetchVertex
                ? CreateStorageFetchVertexInputCreateInfo()
                : CreatePointNormalUVVertexInputCreateInfo(attributeDescriptions, bindingDescription);
            // Only the first attribute description that was filled stays declared. The pipeline
            // sees one vertex attribute.
            if (!usesStorageFetchVertex)
                vertexInputInfo.VertexAttributeDescriptionCount = 1;

            // Both branches give TriangleList, so every picker assembles the same topology.
            var topology = usesStorageFetchVertex
                ? PrimitiveTopology.TriangleList
                : PrimitiveTopology.TriangleList;

            var inputAssembly = CreateStandardInputAssembly(topology);

            // Viewport and scissor
            var viewport = new Viewport
            {
                X = 0.0f,
                Y = 0.0f,
                Width = Graphics.Vulkan._swapchainExtent.Width,
                Height = Graphics.Vulkan._swapchainExtent.Height,
                MinDepth = 0.0f,
                MaxDepth = 1.0f
            };

            // The viewport and scissor use the swapchain extent at build time. No dynamic state is
            // given, so a resized swapchain needs DeletePipelineResources and a rebuild.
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

            // Rasterizer — no face culling, so both windings write IDs.
            var rasterizer = CreateStandardRasterizer(CullModeFlags.None, PolygonMode.Fill, false);

            // Multisampling
            var multisampling = new PipelineMultisampleStateCreateInfo
            {
                SType = StructureType.PipelineMultisampleStateCreateInfo,
                RasterizationSamples = SampleCountFlags.Count1Bit,
                SampleShadingEnable = false,
                AlphaToCoverageEnable = false,
                AlphaToOneEnable = false
            };

            // Depth/stencil
            var depthStencil = CreateStandardDepthStencil(true, true);

            // Color blend attachment — two attachments to match the picking render pass
            var colorBlendAttachments = stackalloc PipelineColorBlendAttachmentState[2]
            {
                new PipelineColorBlendAttachmentState
                {
                    // Only the red channel is written, and blending is off. Each ID replaces the
                    // stored value rather than mixing with it.
                    ColorWriteMask = ColorComponentFlags.RBit,
                    BlendEnable = false
                },
                new PipelineColorBlendAttachmentState
                {
                    ColorWriteMask = ColorComponentFlags.RBit,
                    BlendEnable = false
                }
            };

            // In Vulkan this count must equal the color attachment count of the picking render
            // pass subpass used below.
            var colorBlending = new PipelineColorBlendStateCreateInfo
            {
                SType = StructureType.PipelineColorBlendStateCreateInfo,
                AttachmentCount = 2,
                PAttachments = colorBlendAttachments
            };

            // Create graphics pipeline
            var createInfo = new GraphicsPipelineCreateInfo
            {
                SType = StructureType.GraphicsPipelineCreateInfo,
                StageCount = 2,
                PStages = shaderStages,
                PVertexInputState = &vertexInputInfo,
                PInputAssemblyState = &inputAssembly,
                PViewportState = &viewportState,
                PRasterizationState = &rasterizer,
                PMultisampleState = &multisampling,
                PDepthStencilState = &depthStencil,
                PColorBlendState = &colorBlending,
                Layout = VulkanPipelineMaster.RequireSharedPipelineLayout(),
                RenderPass = Graphics.Vulkan._pickingRenderPass,
                Subpass = 0
            };

            var result = CreateGraphicsPipeline(in createInfo, out var pipeline);
            // Diagnostics are reported before the result is checked, so failed creations are
            // logged too.
            VulkanOverlayDiagnostics.PipelineCreated(Name, result, pipeline.Handle, createInfo.RenderPass, depthStencil, viewport);

            // Shader modules are freed right after the creation attempt whether it succeeded or
            // not. Vulkan allows this once the pipeline call returns.
            _vk.DestroyShaderModule(_device, vertShaderModule, null);
            _vk.DestroyShaderModule(_device, fragShaderModule, null);

            // Throwing here leaves the flag false, so a later call tries the whole build again.
            if (result != Result.Success)
                throw new Exception($"Failed to create picking graphics pipeline: {result}");

            MyPipeline = pipeline;
            // Set last, so a partial failure never marks the picker as ready.
            _pickingInitialized = true;
        }
    }
}
