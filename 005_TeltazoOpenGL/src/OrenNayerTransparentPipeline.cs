/*
 * Builds the transparent counterpart of OrenNayerPipeline from the same OrenNayer SPIR-V, shared
 * layout and render pass. The only difference is depthWriteEnable false, so blended surfaces leave
 * the depth buffer unchanged. EnsurePipelineResources skips all work while a valid handle exists.
 * The most recently constructed instance is exposed through Instance.
 */
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL;

internal sealed class OrenNayerTransparentPipeline : VulkanPipeline
{
    private static OrenNayerTransparentPipeline? _instance;
    /// <summary>
    /// Null until constructed; each new instance replaces the previous one without locking.
    /// </summary>
    public static OrenNayerTransparentPipeline? Instance => _instance;

    public OrenNayerTransparentPipeline( ) : base( "OrenNayer" )
    {
        _instance = this;
    }

    private byte[] GetOrenNayerVertexShaderSPIRV( )
    {
        return LoadSpirv( Path.Combine( "Shaders", "OrenNayer.vert.spv" ), allowEmbeddedLookup: true );
    }

    private byte[] GetOrenNayerFragmentShaderSPIRV( )
    {
        return LoadSpirv( Path.Combine( "Shaders", "OrenNayer.frag.spv" ), allowEmbeddedLookup: true );
    }

    /// <summary>
    /// Expects Graphics.Vulkan and the shared layout to be ready, because the viewport, render pass
    /// and layout are read from them.
    /// </summary>
    public override unsafe void EnsurePipelineResources( )
    {
        if( _vk == null )
            return;

        if( MyPipeline != null && MyPipeline.Value.Handle != 0 )
            return;

        ShaderModule vertModule = CreateShaderModule( GetOrenNayerVertexShaderSPIRV( ) );
        ShaderModule fragModule = CreateShaderModule( GetOrenNayerFragmentShaderSPIRV( ) );

        PipelineShaderStageCreateInfo vert = CreateStandardVertexStage( vertModule );
        PipelineShaderStageCreateInfo frag = CreateStandardFragmentStage( fragModule );
        PipelineShaderStageCreateInfo* pStagesPtr = stackalloc PipelineShaderStageCreateInfo[] { vert, frag };

        // Stack storage for vertex attributes and binding; it must stay valid until
        // CreateGraphicsPipeline is called below.
        VertexInputAttributeDescription* pAttrs = stackalloc VertexInputAttributeDescription[3];
        VertexInputBindingDescription* pBinding = stackalloc VertexInputBindingDescription[1];
        PipelineVertexInputStateCreateInfo vertexInput = CreatePointNormalUVVertexInputCreateInfo( pAttrs, pBinding );

        PipelineInputAssemblyStateCreateInfo inputAssembly = CreateStandardInputAssembly( );

        // The pipeline is fixed to the current swapchain extent at build time.
        Viewport viewport = new( )
        {
            X = 0f,
            Y = 0f,
            Width = Graphics.Vulkan._swapchainExtent.Width,
            Height = Graphics.Vulkan._swapchainExtent.Height,
            MinDepth = 0f,
            MaxDepth = 1f
        };
        Rect2D scissor = new( )
        {
            Offset = new Offset2D { X = 0, Y = 0 },
            Extent = Graphics.Vulkan._swapchainExtent
        };
        PipelineViewportStateCreateInfo viewportState = new( )
        {
            SType = StructureType.PipelineViewportStateCreateInfo,
            ViewportCount = 1,
            PViewports = &viewport,
            ScissorCount = 1,
            PScissors = &scissor
        };
        PipelineRasterizationStateCreateInfo rasterizer = CreateStandardRasterizer( );
        PipelineMultisampleStateCreateInfo multisampling = CreateStandardMultiSampling( );
        // With depth writes off, later transparent draws are not hidden by earlier transparent
        // surfaces' depth.
        PipelineDepthStencilStateCreateInfo depthStencil = CreateSolidSectionDepthStencil( depthWriteEnable: false );

        // Standard over-blending. Example: source alpha 0.5 gives color 0.5 × src + 0.5 × dst, and
        // alpha 0.5 + 0.5 × dstAlpha.
        PipelineColorBlendAttachmentState colorBlendAttachment = new( )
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

        PipelineColorBlendStateCreateInfo colorBlending = new( )
        {
            SType = StructureType.PipelineColorBlendStateCreateInfo,
            LogicOpEnable = false,
            AttachmentCount = 1,
            PAttachments = &colorBlendAttachment
        };

        GraphicsPipelineCreateInfo pipelineInfo = new( )
        {
            SType = StructureType.GraphicsPipelineCreateInfo,
            StageCount = 2,
            PStages = pStagesPtr,
            PVertexInputState = &vertexInput,
            PInputAssemblyState = &inputAssembly,
            PViewportState = &viewportState,
            PRasterizationState = &rasterizer,
            PMultisampleState = &multisampling,
            PDepthStencilState = &depthStencil,
            PColorBlendState = &colorBlending,
            Layout = VulkanPipelineMaster.RequireSharedPipelineLayout( ),
            RenderPass = Graphics.Vulkan._renderPass,
            Subpass = 0
        };

        // On success the handle is stored before the modules are destroyed; the pipeline no longer
        // needs them after creation.
        Result result = CreateGraphicsPipeline( in pipelineInfo, out Pipeline pipeline );
        if( result != Result.Success )
            throw new Exception( $"Failed to create HDRI graphics pipeline: {result}" );

        MyPipeline = pipeline;
        _vk.DestroyShaderModule( _device, vertModule, null );
        _vk.DestroyShaderModule( _device, fragModule, null );
    }
}
