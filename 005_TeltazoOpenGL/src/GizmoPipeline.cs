/*
 * Sets up and draws gizmo geometry. DrawIndexed reads twelve indices per source primitive, and the
 * base class generates six triangle-list vertices (two triangles) for each, one instance per
 * source. EnsurePipelineResources builds the pipeline by hand: a viewport fixed to the current
 * swapchain size, depth testing and writing on, culling off and alpha blending. It then stores the
 * pipeline in MyPipeline and releases the shader modules.
 */
using System;
using System.IO;
using Silk.NET.Vulkan;
using static Teltazo.SolidsSharp.Core.IwAssert;

namespace Teltazo.OpenGL;

internal sealed class GizmoPipeline : VulkanPipeline
{
    public GizmoPipeline()
        : base("Gizmo")
    {
    }


    private byte[] GetVertexShaderSPIRV() => LoadSpirv(Path.Combine("Shaders", "GizmoExpanded.vert.spv"));
    private byte[] GetFragmentShaderSPIRV() => LoadSpirv(Path.Combine("Shaders", "Gizmo.frag.spv"));

    public override void DrawIndexed(int layer, ShaderIBMesh drawable, CommandBuffer commandBuffer)
    {
        DrawInstancedPrimitives(
            layer,
            drawable,
            commandBuffer,
            inputPrimitiveArity: 12,
            generatedVerticesPerInstance: 6,
            generatedInstancesPerSource: 1);   // one arrow instance
    }

    public override unsafe void EnsurePipelineResources()
    {
        var verShaderModule = CreateShaderModule(GetVertexShaderSPIRV());
        var fragShaderModule = CreateShaderModule(GetFragmentShaderSPIRV());

        var vertShaderStageInfo = CreateStandardVertexStage(verShaderModule);
        var fragShaderStageInfo = CreateStandardFragmentStage(fragShaderModule);
        // The pipeline create info points into this stack array, so it must live in this frame
        // until creation returns; its two entries match StageCount.
        var shaderStages = stackalloc[] { vertShaderStageInfo, fragShaderStageInfo };

        var vertexInput = CreateStorageFetchVertexInputCreateInfo();
        var inputAssembly = CreateStandardInputAssembly(PrimitiveTopology.TriangleList);

        // With no dynamic state, the viewport and scissor are fixed at creation to the swapchain
        // extent current at that moment; a 1280x720 swapchain gives a 1280x720 viewport.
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

        // No culling, so the generated triangles draw regardless of winding.
        var rasterizer = CreateStandardRasterizer(
            cullMode: CullModeFlags.None,
            polygonMode: PolygonMode.Fill);

        var multisampling = CreateStandardMultiSampling();
        var depthStencil = CreateStandardDepthStencil(depthTestEnable: true, depthWriteEnable: true);

        // Color is blended as src*srcA + dst*(1-srcA), and alpha as srcA + dstA*(1-srcA); a source
        // alpha of 0.25 over alpha 1.0 still gives 1.0.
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

        // Uses the layout shared through VulkanPipelineMaster and subpass 0; all pointers refer to
        // locals that outlive the creation call below.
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

        // Logged before the result check, so failures are reported too.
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

        // Shader modules can be freed once the pipeline has been created.
        _vk.DestroyShaderModule(_device, verShaderModule, null);
        _vk.DestroyShaderModule(_device, fragShaderModule, null);
    }
}
