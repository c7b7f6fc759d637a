/*
 * Builds one Vulkan graphics pipeline from the OrenNayer vertex and fragment SPIR-V, using the
 * shared pipeline layout and the backend's render pass. It keeps depth writes on and uses
 * source-alpha blending. EnsurePipelineResources does nothing while a valid pipeline handle
 * exists, so repeated calls cost nothing. The most recently constructed instance is exposed
 * through Instance.
 */
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL;

internal sealed class OrenNayerPipeline : VulkanPipeline
{
    private static OrenNayerPipeline? _instance;
    /// <summary>
    /// Null until an instance is constructed; each constructor call overwrites it without locking.
    /// </summary>
    public static OrenNayerPipeline? Instance => _instance;

    public OrenNayerPipeline( ) : base( "OrenNayer" )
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
    /// Needs Graphics.Vulkan with a swapchain extent and render pass, and a shared layout available
    /// through RequireSharedPipelineLayout.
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

        // Stack storage filled by the helper; it must live until CreateGraphicsPipeline runs in
        // this frame.
        VertexInputAttributeDescription* pAttrs = stackalloc VertexInputAttributeDescription[3];
        VertexInputBindingDescription* pBinding = stackalloc VertexInputBindingDescription[1];
        PipelineVertexInputStateCreateInfo vertexInput = CreatePointNormalUVVertexInputCreateInfo( pAttrs, pBinding );

        PipelineInputAssemblyStateCreateInfo inputAssembly = CreateStandardInputAssembly( );

        // The viewport and scissor are fixed to the swapchain size at build time, so a different
        // extent needs a new pipeline.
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

        // TRANSPARENCY ATTRIBUTES
        PipelineDepthStencilStateCreateInfo depthStencil = CreateSolidSectionDepthStencil( depthWriteEnable: true );

        // Color is src × srcAlpha + dst × (1 − srcAlpha); alpha is srcAlpha + dstAlpha × (1 −
        // srcAlpha). Example: with source alpha 0.25 over a red of 1.0, the result red is 0.25 ×
        // sourceRed + 0.75.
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

        // Throws on failure. On success the pipeline is stored and the modules destroyed, since
        // the finished pipeline no longer needs them.
        Result result = CreateGraphicsPipeline( in pipelineInfo, out Pipeline pipeline );
        if( result != Result.Success )
            throw new Exception( $"Failed to create HDRI graphics pipeline: {result}" );

        MyPipeline = pipeline;
        _vk.DestroyShaderModule( _device, vertModule, null );
        _vk.DestroyShaderModule( _device, fragModule, null );
    }
}
