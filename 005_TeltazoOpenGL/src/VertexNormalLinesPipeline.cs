/*
 * Draws a short line along the normal of each vertex, as an overlay, for triangle meshes that
 * request it. EnsurePipelineResources builds, once, a line-list pipeline whose single vertex
 * binding advances per instance. DrawSceneNormals binds that pipeline and, for each eligible mesh,
 * binds the mesh's vertex buffer. It then issues one draw for the mesh's own transform and one for
 * each of its instance matrices. Per-draw values go through the shared VulkanPipelineMaster
 * push-constant block: the SetPush calls fill it and all 128 bytes are pushed before each draw.
 */
using Teltazo.SolidsSharp.Core;
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL
{
    /// <summary>
    /// Overlay pass: one line per vertex, from <see cref="VertexPNUVId.Position"/> toward normal direction.
    /// </summary>
    internal sealed class VertexNormalLinesPipeline : VulkanPipeline
    {
        /// <summary>
        /// Length of each line along <see cref="VertexPNUVId.Normal"/>, in <b>output pixels</b>.
        /// </summary>
        private const float NormalLengthPixels = 30f;
        /// <summary>
        /// Set by the constructor; Instance is null until a VertexNormalLinesPipeline has been
        /// constructed.
        /// </summary>
        private static VertexNormalLinesPipeline _instance;

        public static VertexNormalLinesPipeline Instance => _instance;

        public VertexNormalLinesPipeline() : base("VertexNormalLines")
        {
            _instance = this;
        }

        private byte[] GetVertexShaderSPIRV()
        {
            string path = Path.Combine("Shaders", "VertexNormalLines.vert.spv");
            return LoadSpirv(path, true);
        }

        private byte[] GetFragmentShaderSPIRV()
        {
            string path = Path.Combine("Shaders", "VertexNormalLines.frag.spv");
            return LoadSpirv(path, true);
        }

        public override unsafe void EnsurePipelineResources()
        {
            // Because && binds tighter than ||, this returns when Vulkan is absent or when a
            // pipeline with a non-zero handle already exists.
            if (_vk == null || MyPipeline is not null && MyPipeline.Value.Handle != 0UL)
                return;

            var vertModule = CreateShaderModule(GetVertexShaderSPIRV());
            var fragModule = CreateShaderModule(GetFragmentShaderSPIRV());

            // The finally block destroys both shader modules whether pipeline creation succeeds or
            // throws.
            try
            {
                var vertStage = CreateStandardVertexStage(vertModule);
                var fragStage = CreateStandardFragmentStage(fragModule);
                var stages = stackalloc PipelineShaderStageCreateInfo[] { vertStage, fragStage };

                var attrib = stackalloc VertexInputAttributeDescription[2];
                var bind = stackalloc VertexInputBindingDescription[1];
                // The stride is one whole vertex record and the rate is per instance, so both
                // vertices of an instance read the same position and normal from the same record.
                bind[0] = new VertexInputBindingDescription
                {
                    Binding = 0,
                    Stride = (uint)sizeof(VertexPNUVId),
                    InputRate = VertexInputRate.Instance
                };
                attrib[0] = new VertexInputAttributeDescription
                {
                    Binding = 0, Location = 0,
                    Format = Format.R32G32B32Sfloat,
                    Offset = 0
                };
                // The normal starts at byte 12, directly after the position's three 4-byte floats.
                attrib[1] = new VertexInputAttributeDescription
                {
                    Binding = 0, Location = 1,
                    Format = Format.R32G32B32Sfloat,
                    Offset = 12u
                };

                var vertexInput = new PipelineVertexInputStateCreateInfo
                {
                    SType = StructureType.PipelineVertexInputStateCreateInfo,
                    VertexBindingDescriptionCount = 1,
                    PVertexBindingDescriptions = bind,
                    VertexAttributeDescriptionCount = 2,
                    PVertexAttributeDescriptions = attrib,
                };

                // In a line list every two vertices form one segment, which matches the two-vertex
                // draws below.
                var inputAssembly = CreateStandardInputAssembly(PrimitiveTopology.LineList);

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

                var rasterizer = CreateStandardRasterizer(CullModeFlags.None, PolygonMode.Fill, false);
                var multisampling = CreateStandardMultiSampling();
                // The helper's compare op is replaced with GreaterOrEqual, so a line fragment
                // passes wherever its depth is greater than or equal to the stored depth.
                var depthStencil = CreateStandardDepthStencil(true, false);
                depthStencil.DepthCompareOp = CompareOp.GreaterOrEqual;

                // With blending off, line fragments overwrite all four channels of the color
                // target.
                var colorBlendAttachment = new PipelineColorBlendAttachmentState
                {
                    ColorWriteMask = ColorComponentFlags.RBit | ColorComponentFlags.GBit | ColorComponentFlags.BBit | ColorComponentFlags.ABit,
                    BlendEnable = false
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
                if (res != Result.Success)
                    throw new Exception($"Failed to create vertex-normal-lines graphics pipeline: {res}");

                MyPipeline = pipeline;
            }
            finally
            {
                _vk.DestroyShaderModule(_device, vertModule, null);
                _vk.DestroyShaderModule(_device, fragModule, null);
            }
        }

        /// <summary>
        /// Per-vertex lines for meshes with <see cref="ShaderIBMesh.ShowVertexNormals"/>.
        /// Each line is drawn as one instance of two vertices, with its length set by <see cref="NormalLengthPixels"/>.
        /// </summary>
        public unsafe void DrawSceneNormals(CommandBuffer commandBuffer, IwTArray<ShaderIBMesh> drawables)
        {
            // The pipeline is built on first use; _vk is checked afterwards because
            // EnsurePipelineResources returns silently without it.
            EnsurePipelineResources();
            if (_vk is null) return;
            if (MyPipeline is not { } pipelinHandle || pipelinHandle.Handle == 0UL) return;

            (int pixelWidth, int pixelHeight) = VulkanPipeline.GetFramebufferPixelSize();
            // A framebuffer with zero or negative width or height skips all drawing for this call.
            if (pixelWidth <= 0 || pixelHeight <= 0) return;

            // Opaque green, used for both push colors on every draw.
            var normalColor = new ColorVector4f(0f, 1f, 0f, 1f);
            _vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, pipelinHandle);

            foreach (ShaderIBMesh sIb in drawables)
            {
                // Only triangle meshes with ShowVertexNormals set are drawn.
                if (!sIb.ShowVertexNormals || sIb.MeshType != MeshPrimitiveType.MeshTriangle)
                    continue;

                // A mesh needs a Vulkan vertex buffer and exactly one normal per vertex; for
                // example, a 100-vertex mesh with 99 normals is skipped.
                if (sIb.VBMesh?.VulkanVBO is null || sIb.VBMesh.Normals is null || sIb.VBMesh.Normals.Size != sIb.VBMesh.Vertices.Size)
                    continue;

                // A mesh is drawn only if at least one subset is visible, covers a non-empty index
                // range and is drawn on layer 0 or 1; the scan stops at the first such subset.
                bool anyVisibleSubset = false;
                foreach (ShaderIBSubset subset in sIb.Subsets)
                {
                    if (!subset.Visible || subset.EndIndex <= subset.StartIndex)
                        continue;
                    if (subset.LayerIndexForDrawing < 0 || subset.LayerIndexForDrawing > 1)
                        continue;
                    anyVisibleSubset = true;
                    break;
                }

                if (!anyVisibleSubset)
                    continue;

                int vertexCount = sIb.VBMesh.GetVertexCount();
                if (vertexCount <= 0)
                    continue;

                // Binding offset 0 means instance i reads vertex i of the mesh's buffer.
                Silk.NET.Vulkan.Buffer vkVertexBuffer = sIb.VBMesh.VulkanVBO.Buffer;
                ulong vOff = 0;
                _vk.CmdBindVertexBuffers(commandBuffer, 0, 1, &vkVertexBuffer, &vOff);

                // Starting at -1 draws the mesh at its own transform first and then once per
                // instance matrix; with 2 instance matrices this gives 3 draws.
                for (int iStudy = -1; iStudy < sIb.InstanceMatrices.Size; iStudy++)
                {
                    float[] modelMatrix = sIb.ObjectToWorldTransform;
                    if (iStudy >= 0)
                    {
                        // A new 16-float array holds the product so that ObjectToWorldTransform
                        // itself is not overwritten.
                        float[] instanceMatrixClone = new float[16];
                        GLSLShader.Matrix4x4Mult(sIb.ObjectToWorldTransform, sIb.InstanceMatrices[iStudy], instanceMatrixClone);
                        modelMatrix = instanceMatrixClone;
                    }

                    // Every push field is set again on each draw because the block is shared with
                    // other pipelines. The pixel-size slot carries the framebuffer width and
                    // height, with NormalLengthPixels as its third value.
                    VulkanPipelineMaster.SetPushModelMatrix(modelMatrix);
                    VulkanPipelineMaster.SetPushPixelSize(pixelWidth, pixelHeight, NormalLengthPixels, 0f);
                    VulkanPipelineMaster.SetPushColors(normalColor, normalColor);
                    VulkanPipelineMaster.SetPushUniqueID(0u);
                    VulkanPipelineMaster.SetPushPrimitiveBase(0u);
                    VulkanPipelineMaster.SetPushDisplayFlags(0f);
                    VulkanPipelineMaster.SetPushZPushForward(sIb.ZPushForward);

                    // fixed pins the managed array so its address stays valid for the duration of
                    // the push.
                    fixed (float* pData = VulkanPipelineMaster._pushModelColorsID)
                    {
                        _vk.CmdPushConstants(
                            commandBuffer,
                            VulkanPipelineMaster.RequireSharedPipelineLayout(),
                            ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
                            0,
                            128,
                            pData);
                    }

                    // Draws 2 vertices per instance with vertexCount instances, so a 500-vertex
                    // mesh records 1000 vertices forming 500 lines.
                    _vk.CmdDraw(commandBuffer, 2, (uint)vertexCount, 0, 0);
                    VulkanOverlayDiagnostics.IssuedDirect(Name, commandBuffer, pipelinHandle.Handle, false, 2, (uint)vertexCount, 0);
                }
            }
        }
    }
}
