/*
 * Sets up and draws flat points. Each single index is one source primitive, and the vertex shader
 * expands it into six triangle-list vertices, which form one two-triangle quad.
 * EnsurePipelineResources builds the full graphics-pipeline description by hand from base-class
 * helpers. It uses a viewport fixed to the swapchain size, depth test and write, no culling and
 * alpha blending, then stores the result in MyPipeline for the base draw path that DrawIndexed
 * uses.
 */
using System;
using System.IO;
using Silk.NET.Vulkan;
using static Teltazo.SolidsSharp.Core.IwAssert;

namespace Teltazo.OpenGL;

internal sealed class FlatPointPipeline : VulkanPipeline
{
    public FlatPointPipeline()
        : base("FlatPoint")
    {
    }

    private byte[] GetFlatPointVertexShaderSPIRV() => LoadSpirv(Path.Combine("Shaders", "FlatPointExpanded.vert.spv"));
    private byte[] GetFlatPointFragmentShaderSPIRV() => LoadSpirv(Path.Combine("Shaders", "FlatPointExpanded.frag.spv"));

    public override void DrawIndexed(int layer, ShaderIBMesh drawable, CommandBuffer commandBuffer)
    {
        DrawInstancedPrimitives(
            layer,
            drawable,
            commandBuffer,
            inputPrimitiveArity: 1,
            generatedVerticesPerInstance: 6,
            generatedInstancesPerSource: 1);
    }

    public override unsafe void EnsurePipelineResources()
    {
        var verShaderModule = CreateShaderModule(GetFlatPointVertexShaderSPIRV());
        var fragShaderModule = CreateShaderModule(GetFlatPointFragmentShaderSPIRV());

        var vertShaderStageInfo = CreateStandardVertexStage(verShaderModule);
        var fragShaderStageInfo = CreateStandardFragmentStage(fragShaderModule);
        // The create info keeps a raw pointer to this stack array, so the array must stay in this
        // frame until CreateGraphicsPipeline returns; StageCount 2 matches its length.
        var shaderStages = stackalloc[] { vertShaderStageInfo, fragShaderStageInfo };

        var vertexInput = CreateStorageFetchVertexInputCreateInfo();
        var inputAssembly = CreateStandardInputAssembly(PrimitiveTopology.TriangleList);

        // No dynamic state is given, so this viewport and the scissor below are baked into the
        // pipeline at the swapchain extent current when this runs. For example, a 1920x1080
        // swapchain gives a 1920x1080 viewport with depth range 0 to 1.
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
            Offset = { X = 0, Y = 0 },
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

        // Culling is off, so the expanded quads show whichever winding the vertex shader emits.
        var rasterizer = CreateStandardRasterizer(
            cullMode: CullModeFlags.None,
            polygonMode: PolygonMode.Fill);

        var multisampling = CreateStandardMultiSampling();
        var depthStencil = CreateStandardDepthStencil(depthTestEnable: true, depthWriteEnable: true);

        // Over blending: color = src*srcA + dst*(1-srcA), and alpha = srcA + dstA*(1-srcA). For
        // example, srcA 0.5 over an opaque target keeps alpha at 1.0.
        var colorBlendAttachment = new PipelineColorBlendAttachmentState
        {
            ColorWriteMask = ColorComponentFlags.RBit |
                             ColorComponentFlags.GBit |
                             ColorComponentFlags.BBit |
                             ColorComponentFlags.ABit,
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

        // Every pointer here refers to a local of this method. The pipeline uses the shared layout
        // from VulkanPipelineMaster and subpass 0 of the render pass.
        var pipelineInfo = new GraphicsPipelineCreateInfo
        {
            SType = StructureType.GraphicsPipelineCreateInfo,
            StageCount = 2,
            PStages = shaderStages,
            PVertexInputState = &vertexInput,
            PInputAssemblyState = &inputAssembly,
            PViewportState = &viewportState,
            PRasterizationState = &rasterizer,
            PMultisampleState = &multisampling,
            PDepthStencilState = &depthStencil,
            PColorBlendState = &colorBlending,
            Layout = VulkanPipelineMaster.RequireSharedPipelineLayout(),
            RenderPass = Graphics.Vulkan._renderPass,
            Subpass = 0
        };

        var result = CreateGraphicsPipeline(in pipelineInfo, out var pipeline);

        // Reported before the result check, so failed creations also reach the diagnostics.
        VulkanOverlayDiagnostics.PipelineCreated(
            Name,
            result,
            pipeline.Handle,
            pipelineInfo.RenderPass,
            depthStencil,
            viewport);

        if (result != Result.Success)
        {
            throw new Exception($"Failed to create graphics pipeline (rounded lines): {result}");
        }

        MyPipeline = pipeline;

        // The modules are needed only while the pipeline is created and can be freed once it
        // exists.
        _vk.DestroyShaderModule(_device, verShaderModule, null);
        _vk.DestroyShaderModule(_device, fragShaderModule, null);
    }
}
