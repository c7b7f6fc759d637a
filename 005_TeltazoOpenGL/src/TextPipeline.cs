/*
 * Draws text meshes with a pipeline and sampler of its own, not the base MyPipeline.
 * EnsurePipelineResources creates a linear clamp-to-edge sampler and a pipeline that ignores depth
 * and alpha-blends. DeletePipelineResources tears both down and clears the flag so they can be
 * built again. DrawIndexed binds the drawable's vertex and index buffers, then handles each subset
 * on the layer whose texture is ready: it fills the shared push-constant block, binds that
 * texture's descriptor set and issues an indexed draw.
 */
using System;
using System.IO;
using Silk.NET.Vulkan;
using Teltazo.SolidsSharp.Core;
using static Teltazo.SolidsSharp.Core.IwAssert;

namespace Teltazo.OpenGL;

internal sealed class TextPipeline : VulkanPipeline
{
    /// <summary>
    /// Created in EnsurePipelineResources and destroyed in DeletePipelineResources; a default
    /// handle means no sampler exists.
    /// </summary>
    public Sampler _textSampler;
    /// <summary>
    /// Set true at the end of EnsurePipelineResources; while true, that method returns at once.
    /// </summary>
    public bool _textInitialized;
    public Pipeline? MyTextPipeline
    {
        get; set;
    }

    /// <summary>
    /// Set by the constructor; Instance throws until one object exists.
    /// </summary>
    private static TextPipeline _instance;

    public override bool UsesModelViewProjectionMatrices() => false;

    public static TextPipeline Instance => _instance ?? throw new InvalidOperationException("The text pipeline has not been initialized.");

    public TextPipeline()
        : base("Text Pipeline")
    {
        _instance = this;
    }

    public override unsafe void DrawIndexed(int layer, ShaderIBMesh drawable, CommandBuffer commandBuffer)
    {
        if (drawable.VBMesh.VulkanVBO == null || drawable.VulkanIBO == null)
        {
            return;
        }

        // A negative UploadedIndexCount means no uploaded count is recorded, so the CPU index
        // array size becomes the bound; for example, -1 with 900 indices gives 900.
        var drawIndexCount = drawable.UploadedIndexCount >= 0 ? drawable.UploadedIndexCount : drawable.Indices.Size;
        var (framebufferWidth, framebufferHeight) = GetFramebufferPixelSize();
        var vertexBuffer = drawable.VBMesh.VulkanVBO.Buffer;
        // The base class chooses the pipeline for this layer; a null or zero handle skips the
        // whole drawable.
        var activeTextPipeline = SelectPipelineForLayer(layer, MyTextPipeline);
        if (activeTextPipeline == null || activeTextPipeline.Value.Handle == 0)
        {
            return;
        }

        var boundTextPipeline = activeTextPipeline.Value;
        _vk.CmdBindPipeline(commandBuffer, PipelineBindPoint.Graphics, boundTextPipeline);
        ulong offset = 0;
        _vk.CmdBindVertexBuffers(commandBuffer, 0, 1, &vertexBuffer, &offset);
        var indexBuffer = drawable.VulkanIBO.Buffer;
        _vk.CmdBindIndexBuffer(commandBuffer, indexBuffer, 0, IndexType.Uint32);
        // One-element scratch array, so the descriptor set can be passed by pointer inside the
        // loop.
        DescriptorSet* textDescriptorSet = stackalloc DescriptorSet[1];
        // The model matrix is the same for every subset, so it is written into the push block
        // once, before the loop.
        VulkanPipelineMaster.SetPushModelMatrix(drawable.ObjectToWorldTransform);
        foreach (var subset in drawable.Subsets)
        {
            // Skips subsets of other layers and malformed ranges: a negative start, an end before
            // the start, or a start past the usable index count.
            if (subset.LayerIndexForDrawing != layer || subset.StartIndex < 0 || subset.EndIndex < subset.StartIndex || subset.StartIndex >= drawIndexCount)
            {
                continue;
            }

            // Clamps the range to the usable count; for example, start 60 and end 120 with 90
            // indices draws 30 indices from 60.
            var clampedEnd = Math.Min(subset.EndIndex, drawIndexCount);
            var indexCount = clampedEnd - subset.StartIndex;
            // This fourth pixel-size value stays 1.0 unless the mesh is an edge or vertex mesh.
            // Both of those cases use ScreenSizeInPixels times ScaleFactor, converted by
            // ToFramebufferSize.
            var projectionType = 1.0f;

            if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshEdge)
            {
                projectionType = ToFramebufferSize(subset.ScreenSizeInPixels * subset.ScaleFactor);
            }
            else if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshVertex)
            {
                projectionType = ToFramebufferSize(subset.ScreenSizeInPixels * subset.ScaleFactor);
            }

            // The flag reaches the shader as a float: 1.0 when OverrideColor is set, otherwise
            // 0.0.
            var overrideFlag = subset.OverrideColor ? 1.0f : 0.0f;
            VulkanPipelineMaster.SetPushColors(subset.Color, subset.ColorBack);
            VulkanPipelineMaster.SetPushPixelSize(framebufferWidth, framebufferHeight, projectionType, overrideFlag);
            VulkanPipelineMaster.SetPushUniqueID((uint)subset.ObjectID);
            // Counts three indices per triangle; StartIndex 30 gives primitive base 10.
            VulkanPipelineMaster.SetPushPrimitiveBase((uint)subset.StartIndex / 3u);

            // A null text pipeline here is treated as a broken invariant: the code asserts and
            // stops drawing this drawable.
            if (MyTextPipeline == null)
            {
                IwAssert.Fails();
                return;
            }

            if (boundTextPipeline.Handle == 0)
            {
                return;
            }

            // Subsets whose text texture is missing, not ready for sampling, or lacking a
            // descriptor set get no draw, though their values were already written into the shared
            // push block.
            if (subset.IBMesh.TextTexture != null && subset.IBMesh.TextTexture.IsSampledReady && subset.IBMesh.TextTexture.DescriptorSet.Handle != 0)
            {
                *textDescriptorSet = subset.IBMesh.TextTexture.DescriptorSet;
                // Binds the subset's texture at set index 3 of the shared layout, with no dynamic
                // offsets.
                Graphics.Vulkan._vk.CmdBindDescriptorSets(commandBuffer, PipelineBindPoint.Graphics, VulkanPipelineMaster.RequireSharedPipelineLayout(), 3, 1, textDescriptorSet, 0, null);
                // Pins the managed push array so its address stays fixed while CmdPushConstants
                // records 128 bytes (32 floats) for the vertex and fragment stages.
                fixed (float* pushPtr = VulkanPipelineMaster._pushModelColorsID)
                {
                    _vk.CmdPushConstants(commandBuffer, VulkanPipelineMaster.RequireSharedPipelineLayout(), ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, 128u, pushPtr);
                }
                _vk.CmdDrawIndexed(commandBuffer, (uint)indexCount, 1, (uint)subset.StartIndex, 0, 0);
                VulkanOverlayDiagnostics.Issued(Name, layer, false, drawable, subset, (uint)indexCount, 1, (uint)subset.StartIndex, 0.0f, boundTextPipeline.Handle);
            }
        }
    }

    /// <summary>
    /// Destroys the sampler and the text pipeline, resetting each to default so a second call finds
    /// nothing to free, then runs the base cleanup. Clearing _textInitialized last lets
    /// EnsurePipelineResources rebuild everything.
    /// </summary>
    public override unsafe void DeletePipelineResources()
    {
        if (_textSampler.Handle != 0)
        {
            _vk.DestroySampler(_device, _textSampler, null);
            _textSampler = default;
        }
        if (MyTextPipeline != null)
        {
            if (MyTextPipeline.Value.Handle != 0)
            {
                _vk.DestroyPipeline(_device, MyTextPipeline.Value, null);
            }
            MyTextPipeline = default;
        }
        base.DeletePipelineResources();
        _textInitialized = false;
    }

    private byte[] GetTextVertexShaderSPIRV() => LoadSpirv(Path.Combine("Shaders", "VulkanText.vert.spv"));
    private byte[] GetTextFragmentShaderSPIRV() => LoadSpirv(Path.Combine("Shaders", "VulkanText.frag.spv"));

    public override unsafe void EnsurePipelineResources()
    {
        if (_vk == null || _textInitialized)
        {
            return;
        }

        // Linear filtering with clamp-to-edge on all axes; MinLod and MaxLod of 0 limit sampling
        // to the base mip level.
        var samplerInfo = new SamplerCreateInfo
        {
            SType = StructureType.SamplerCreateInfo,
            MagFilter = Filter.Linear,
            MinFilter = Filter.Linear,
            MipmapMode = SamplerMipmapMode.Linear,
            AddressModeU = SamplerAddressMode.ClampToEdge,
            AddressModeV = SamplerAddressMode.ClampToEdge,
            AddressModeW = SamplerAddressMode.ClampToEdge,
            MinLod = 0.0f,
            MaxLod = 0.0f
        };

        var samplerResult = _vk.CreateSampler(_device, in samplerInfo, null, out _textSampler);
        if (samplerResult != Result.Success)
        {
            throw new Exception($"Failed to create text sampler: {samplerResult}");
        }

        var vertShaderModule = CreateShaderModule(GetTextVertexShaderSPIRV());
        var fragShaderModule = CreateShaderModule(GetTextFragmentShaderSPIRV());

        var vertShaderStageInfo = CreateStandardVertexStage(vertShaderModule);
        var fragShaderStageInfo = CreateStandardFragmentStage(fragShaderModule);
        var shaderStages = stackalloc[] { vertShaderStageInfo, fragShaderStageInfo };

        // The returned vertex input state points into these stack buffers (two attributes, one
        // binding), so they must stay in this frame until CreateGraphicsPipeline returns.
        var attributeDescriptions = stackalloc VertexInputAttributeDescription[2];
        var bindingDescriptions = stackalloc VertexInputBindingDescription[1];
        var vertexInput = CreatePointNormalVertexInputCreateInfo(attributeDescriptions, bindingDescriptions);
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

        var rasterizer = CreateStandardRasterizer(
            cullMode: CullModeFlags.None,
            polygonMode: PolygonMode.Fill);

        var multisampling = CreateStandardMultiSampling();
        // Depth test and write are off, so text neither hides behind nor hides earlier geometry;
        // draw order decides any overlap.
        var depthStencil = CreateStandardDepthStencil(depthTestEnable: false, depthWriteEnable: false);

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
        if (result != Result.Success)
        {
            throw new Exception($"Failed to create text graphics pipeline: {result}");
        }

        MyTextPipeline = pipeline;

        _vk.DestroyShaderModule(_device, vertShaderModule, null);
        _vk.DestroyShaderModule(_device, fragShaderModule, null);

        _textInitialized = true;
    }
}
