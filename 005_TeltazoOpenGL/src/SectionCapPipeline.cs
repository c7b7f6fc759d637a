/*
 * Draws filled caps over section planes, with one six-vertex draw per plane, when a section is
 * active and set to show its cap. DrawSectionCaps first checks that the main render pass is open
 * and that section data exists, then builds the pipeline lazily through EnsurePipelineResources.
 * It fills the shared push-constant block with an identity model matrix and the section color,
 * binds the pipeline, and for each plane updates the display flags and pushes the whole block
 * again before drawing. The pipeline culls front faces and uses the section-cap depth-stencil
 * state. Creation results are sent to VulkanOverlayDiagnostics before a failure throws.
 */
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL
{
    internal sealed class SectionCapPipeline : VulkanPipeline
    {
        /// <summary>
        /// Set by the constructor; Instance is null until a SectionCapPipeline has been
        /// constructed, and later constructions replace it.
        /// </summary>
        private static SectionCapPipeline _instance;

        public static SectionCapPipeline Instance => _instance;

        public SectionCapPipeline()
            : base("SectionCap")
        {
            _instance = this;
        }

        public unsafe void DrawSectionCaps(CommandBuffer commandBuffer)
        {
            // Drawing commands are only valid inside the main render pass, so the method returns
            // silently when that pass is not active.
            if (_vk == null || Graphics.Vulkan == null || !Graphics.Vulkan._mainRenderPassActive)
                return;
            // Caps need at least one section plane, an active section and its SectionShowCap
            // option; if any of these is missing, nothing is drawn.
            if (VulkanPipelineMaster.SectionPlaneCount <= 0 || !Graphics.HasActiveSection || !Graphics.ActiveSectionDescription.SectionShowCap)
                return;

            EnsurePipelineResources();
            // EnsurePipelineResources returns without building when the Vulkan API object is
            // absent, so the handle is checked again here.
            if (MyPipeline == null || MyPipeline.Value.Handle == 0UL)
                return;

            // The model matrix is the identity and both push colors are the section color. Pixel
            // size, unique ID and primitive base are set to zero so that no per-object values from
            // earlier draws remain in the shared block.
            ColorVector4f capColor = new(Graphics.SectionColor);
            float[] model =
            [
                1, 0, 0, 0,
                0, 1, 0, 0,
                0, 0, 1, 0,
                0, 0, 0, 1
            ];
            VulkanPipelineMaster.SetPushModelMatrix(model);
            VulkanPipelineMaster.SetPushColors(capColor, capColor);
            VulkanPipelineMaster.SetPushPixelSize(0f, 0f, 0f, 0f);
            VulkanPipelineMaster.SetPushUniqueID(0u);
            VulkanPipelineMaster.SetPushPrimitiveBase(0u);

            // No vertex buffer is bound before these draws; the pipeline's vertex input state
            // comes from CreateStorageFetchVertexInputCreateInfo.
            _vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, MyPipeline.Value);

            int totalPlanes = VulkanPipelineMaster.SectionPlaneCount;
            // Each plane gets its own push and draw because the display flags carry the plane
            // ordinal; with 3 planes this records 3 pushes and 3 draws of 6 vertices each.
            for (int planeOrdinal = 0; planeOrdinal < totalPlanes; planeOrdinal++)
            {
                VulkanPipelineMaster.SetPushDisplayFlags(planeOrdinal);
                fixed (float* pData = VulkanPipelineMaster._pushModelColorsID)
                {
                    // The layout given here must match the pipeline's layout, so both use
                    // RequireSharedPipelineLayout; 128 bytes is the smallest push-constant size
                    // every Vulkan device supports.
                    _vk.CmdPushConstants(
                        commandBuffer,
                        VulkanPipelineMaster.RequireSharedPipelineLayout(),
                        ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                        0,
                        128,
                        pData);
                }

                // Six vertices in a triangle list form two triangles.
                _vk.CmdDraw(commandBuffer, 6, 1, 0, 0);
                VulkanOverlayDiagnostics.IssuedDirect(Name, commandBuffer, MyPipeline.Value.Handle, false, 6, 1, 0);
            }
        }

        /// <summary>
        /// Returns without doing anything when there is no Vulkan API object or a non-zero pipeline
        /// handle already exists; otherwise it builds the pipeline once from the SectionCap
        /// shaders.
        /// </summary>
        public override unsafe void EnsurePipelineResources()
        {
            if (_vk == null)
                return;
            if (MyPipeline is not null && MyPipeline.Value.Handle != 0UL)
                return;

            var vertModule = CreateShaderModule(LoadSpirv(Path.Combine("Shaders", "SectionCap.vert.spv"), true));
            var fragModule = CreateShaderModule(LoadSpirv(Path.Combine("Shaders", "SectionCap.frag.spv"), true));
            var vertStage = CreateStandardVertexStage(vertModule);
            var fragStage = CreateStandardFragmentStage(fragModule);
            var stages = stackalloc PipelineShaderStageCreateInfo[] { vertStage, fragStage };

            var vertexInput = CreateStorageFetchVertexInputCreateInfo();

            var inputAssembly = CreateStandardInputAssembly(PrimitiveTopology.TriangleList);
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
            // Front faces are culled, so only back-facing cap triangles are rasterized.
            var rasterizer = CreateStandardRasterizer(CullModeFlags.FrontBit, PolygonMode.Fill, false);
            var multisampling = CreateStandardMultiSampling();
            var depthStencil = CreateSectionCapDepthStencil();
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

            Result res = CreateGraphicsPipeline(pipelineInfo, out Pipeline pipeline);
            // The result, handle, render pass, depth-stencil state and viewport are reported
            // before the result is checked, so failed creations are logged as well.
            VulkanOverlayDiagnostics.PipelineCreated(Name, res, pipeline.Handle, pipelineInfo.RenderPass, depthStencil, viewport);
            // Both modules are destroyed before the result check, so they are released whether
            // creation succeeded or failed.
            _vk.DestroyShaderModule(_device, vertModule, null);
            _vk.DestroyShaderModule(_device, fragModule, null);
            if (res != Result.Success)
                throw new Exception($"Failed to create SectionCap graphics pipeline: {res}");

            MyPipeline = pipeline;
        }
    }
}
