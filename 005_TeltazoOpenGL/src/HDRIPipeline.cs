/*
 * Builds and drives two Vulkan graphics pipelines that share shaders and the shared pipeline
 * layout: an opaque one and a transparent one, which is used for layer 1. It also owns the
 * diffuse/specular environment textures written to bindings 0 and 1 of the shared per-pipeline
 * descriptor set. Texture work is deferred through RunAfterGpuIdleBeforeFrameRecording. New
 * textures are built as candidates, written into the descriptor set and only then swapped in, so
 * the previous pair is disposed once nothing points at it. EnsurePipelineResources loads textures
 * from HdriImage when none exist, or else refreshes descriptors, then rebuilds both pipelines
 * unless both are already valid. Swapchain teardown keeps the textures; full pipeline teardown
 * also releases them.
 */
using SkiaSharp;
using Silk.NET.Vulkan;
using Teltazo.Imaging;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL;

/// <summary>
/// Vulkan HDRI environment + standard solid section materials.
/// Uses the shared per-pipeline descriptor set (bindings 0/1 diffuse/specular maps); no per-pipeline pool or layout.
/// </summary>
public sealed class HDRIPipeline : VulkanPipeline
{
    #region [ Instance ]

    private static readonly object _instanceLock = new object();
    private static HDRIPipeline? _instance;

    /// <summary>
    /// Hands out the singleton under the lock, building a fresh instance when there is none or the
    /// current one has its inherited _disposed flag set.
    /// </summary>
    public static HDRIPipeline Instance
    {
        get
        {
            lock (_instanceLock)
            {
                if (_instance == null || _instance._disposed)
                {
                    _instance = new HDRIPipeline();
                }

                return _instance;
            }
        }
    }

    #endregion

    /// <summary>
    /// Second pipeline, built from the same create info as the opaque one but with depth writes off
    /// and transparent blending; returned for layer 1.
    /// </summary>
    private Pipeline? _transparentPipeline;

    /// <summary>
    /// Holds the source image that EnsurePipelineResources reloads from when no textures exist.
    /// With a backend present, it is assigned only after that image's textures are committed.
    /// </summary>
    public IwHDRIImage? HdriImage { get; set; }

    public VulkanTextureInfo? DiffuseTexture { get; set; }

    public VulkanTextureInfo? SpecularTexture { get; set; }

    /// <summary>
    /// Any constructed instance replaces the singleton, including one created directly rather than
    /// through Instance.
    /// </summary>
    public HDRIPipeline( ) : base( "HDRIPipeline" )
    {
        lock( _instanceLock )
        {
            _instance = this;
        }
    }

    private byte[] GetHdriVertexShaderSPIRV( )
    {
        return LoadSpirv( Path.Combine( "Shaders", "VulkanHDRI.vert.spv" ), allowEmbeddedLookup: true );
    }

    private byte[] GetHdriFragmentShaderSPIRV( )
    {
        // Only the fragment stage has a bindless variant; the vertex shader is the same either
        // way.
        string fragName = Graphics.Vulkan.SupportsBindlessMaterialTextures ? "VulkanHDRI.bindless.frag.spv" : "VulkanHDRI.frag.spv";
        return LoadSpirv( Path.Combine( "Shaders", fragName ), allowEmbeddedLookup: true );
    }

    protected override Pipeline? GetPipelineForLayer( int layer )
    {
        // Layer 1 selects the transparent pipeline; every other layer uses the base class's
        // choice.
        if( layer == 1 )
            return _transparentPipeline;

        return base.GetPipelineForLayer( layer );
    }

    private unsafe void DestroyTransparentPipeline( )
    {
        // The pattern matches only a non-null handle that is non-zero. The field is cleared either
        // way, so a second call destroys nothing.
        if( _transparentPipeline is { Handle: not 0 } p )
            _vk.DestroyPipeline( _device, p, null );

        _transparentPipeline = null;
    }

    public void AddTexturesFromHDRI( IwHDRIImage? hdriImageInput, bool recomputeDiffuseMap, bool recomputeSpecularMap )
    {
        // Null is rejected even though the parameter is nullable.
        if( hdriImageInput == null )
            throw new ArgumentNullException( nameof( hdriImageInput ) );

        VulkanBackend? backend = Graphics.Vulkan;
        // Without a Vulkan backend, the image is only remembered so a later
        // EnsurePipelineResources can upload it.
        if( backend == null )
        {
            HdriImage = hdriImageInput;
            return;
        }

        backend.RunAfterGpuIdleBeforeFrameRecording(
            ( ) =>
            {
                // HdriImage moves to the new image only if both textures were committed. On
                // failure the previous image and textures stay in use.
                if( AddTexturesFromHDRICore( hdriImageInput, recomputeDiffuseMap, recomputeSpecularMap ) )
                    HdriImage = hdriImageInput;
            } );
    }

    /// <summary>
    /// Maps are regenerated when missing or when a recompute is asked for. Raw radiance data is
    /// preferred over the bitmap map for each texture, and specular radiance is sized
    /// WidthOfScanLine × NumberOfScanlines. Returns true only when both textures were created and
    /// committed.
    /// </summary>
    private bool AddTexturesFromHDRICore( IwHDRIImage hdriImageInput, bool recomputeDiffuseMap, bool recomputeSpecularMap )
    {
        // Diffuse radiance drives diffuse IBL. Specular: reflection uses WidthOfScanLine × NumberOfScanlines.
        if( hdriImageInput.DiffuseMap == null || hdriImageInput.DiffuseRadiance == null || recomputeDiffuseMap )
        {
            // The old map is released before regeneration so it is not left undisposed.
            hdriImageInput.DiffuseMap?.Dispose();
            hdriImageInput.CreateDiffuseMap( );
        }

        if( hdriImageInput.SpecularMap == null || hdriImageInput.SpecularRadiance == null || recomputeSpecularMap )
        {
            hdriImageInput.SpecularMap?.Dispose( );
            hdriImageInput.CreateSpecularMap( );
        }

        VulkanTextureInfo? newDiffuse = null;
        VulkanTextureInfo? newSpecular = null;
        try
        {
            if( hdriImageInput.DiffuseRadiance != null )
            {
                newDiffuse = Graphics.Vulkan.CreateRadianceTexture(
                    hdriImageInput.DiffuseRadiance,
                    hdriImageInput.DiffuseRadianceWidth,
                    hdriImageInput.DiffuseRadianceHeight );
            }
            else if( hdriImageInput.DiffuseMap != null )
            {
                newDiffuse = Graphics.AddTextureFromBitmapVulkan( hdriImageInput.DiffuseMap );
            }

            if( hdriImageInput.SpecularRadiance != null )
            {
                newSpecular = Graphics.Vulkan.CreateRadianceTexture(
                    hdriImageInput.SpecularRadiance,
                    hdriImageInput.WidthOfScanLine,
                    hdriImageInput.NumberOfScanlines );
            }
            else if( hdriImageInput.SpecularMap != null )
            {
                newSpecular = Graphics.AddTextureFromBitmapVulkan( hdriImageInput.SpecularMap );
            }

            // On failure both candidates are still non-null here, and the finally block disposes
            // them.
            if( !TryCommitHdriTextures( ref newDiffuse, ref newSpecular ) )
                return false;

            return true;
        }
        finally
        {
            // After a successful commit TryCommitHdriTextures has nulled both refs, so only
            // rejected candidates get disposed. Example: if no specular texture could be made, the
            // commit fails and only the diffuse candidate is disposed here.
            newDiffuse?.Dispose( );
            newSpecular?.Dispose( );
        }
    }

    /// <summary>Refresh descriptors when imagery/sampler changed (new swapchain, HDRI reuploaded).</summary>
    public void UpdateHdriEnvironmentDescriptors( )
    {
        // Does nothing when Vulkan is not initialised.
        if( _vk == null || Graphics.Vulkan == null )
            return;

        Graphics.Vulkan.RunAfterGpuIdleBeforeFrameRecording( UpdateHdriEnvironmentDescriptorsCore );
    }

    private void UpdateHdriEnvironmentDescriptorsCore( )
    {
        // Writes only when both textures exist. The set is marked as holding images only if the
        // write actually succeeded.
        if( DiffuseTexture == null || SpecularTexture == null )
            return;

        if( TryWriteHdriEnvironmentDescriptorsCore( DiffuseTexture, SpecularTexture ) )
            VulkanPipelineMaster.MarkSharedPerPipelineSetHasImages( );
    }

    /// <summary>
    /// Returns false without touching the set in three cases: the set is absent, either texture is
    /// not sampled-ready, or no HDRI sampler is available after EnsureSharedSamplers. Otherwise it
    /// writes diffuse to binding 0 and specular to binding 1, both with the same sampler and
    /// ShaderReadOnlyOptimal layout. Every shown caller reaches this through
    /// RunAfterGpuIdleBeforeFrameRecording.
    /// </summary>
    private unsafe bool TryWriteHdriEnvironmentDescriptorsCore( VulkanTextureInfo diffuseTexture, VulkanTextureInfo specularTexture )
    {
        if( VulkanPipelineMaster.SharedPerPipelineDescriptorSet == null )
            return false;

        if( !diffuseTexture.IsSampledReady || !specularTexture.IsSampledReady )
            return false;

        VulkanPipelineMaster.EnsureSharedSamplers( );
        if( VulkanPipelineMaster.SharedPerPipelineHdriSampler == null )
            return false;

        Sampler hdriSampler = VulkanPipelineMaster.SharedPerPipelineHdriSampler.Value;

        DescriptorImageInfo[]? cubeImageInfos = [
            new DescriptorImageInfo { Sampler = hdriSampler, ImageView = diffuseTexture.View, ImageLayout = ImageLayout.ShaderReadOnlyOptimal },
            new DescriptorImageInfo { Sampler = hdriSampler, ImageView = specularTexture.View, ImageLayout = ImageLayout.ShaderReadOnlyOptimal }
        ];

        // Pinning keeps the array from moving while Vulkan reads it. PImageInfo is base + binding,
        // so binding 0 reads the diffuse entry and binding 1 the specular entry.
        fixed (DescriptorImageInfo* pCubeSamplerInfo = cubeImageInfos)
        {
            WriteDescriptorSet* writeDescriptorSets = stackalloc WriteDescriptorSet[2];
            for( uint cubeBinding = 0; cubeBinding < 2; cubeBinding++ )
            {
                writeDescriptorSets[cubeBinding] = new WriteDescriptorSet
                {
                    SType = StructureType.WriteDescriptorSet,
                    DstSet = VulkanPipelineMaster.SharedPerPipelineDescriptorSet.Value,
                    DstBinding = cubeBinding,
                    DescriptorCount = 1,
                    DescriptorType = DescriptorType.CombinedImageSampler,
                    PImageInfo = pCubeSamplerInfo + cubeBinding
                };
            }

            _vk.UpdateDescriptorSets( _device, 2, writeDescriptorSets, 0, null );
        }
        return true;
    }

    /// <summary>
    /// Ownership passes only if both candidates exist and the descriptor write succeeds; otherwise
    /// nothing changes and the caller keeps the candidates. On success the refs are nulled so the
    /// caller's finally block does not dispose the now-live textures. The old pair is disposed only
    /// after the set already points at the new one.
    /// </summary>
    private bool TryCommitHdriTextures( ref VulkanTextureInfo? candidateDiffuse, ref VulkanTextureInfo? candidateSpecular )
    {
        if( candidateDiffuse == null || candidateSpecular == null )
            return false;

        if( !TryWriteHdriEnvironmentDescriptorsCore( candidateDiffuse, candidateSpecular ) )
            return false;

        VulkanTextureInfo? previousDiffuse = DiffuseTexture;
        VulkanTextureInfo? previousSpecular = SpecularTexture;

        DiffuseTexture = candidateDiffuse;
        SpecularTexture = candidateSpecular;
        candidateDiffuse = null;
        candidateSpecular = null;

        VulkanPipelineMaster.MarkSharedPerPipelineSetHasImages( );
        previousDiffuse?.Dispose( );
        previousSpecular?.Dispose( );
        return true;
    }

    public override unsafe void DrawIndexed( int layer, ShaderIBMesh drawable, CommandBuffer commandBuffer )
    {
        // Draws nothing, with no error, until the set exists, has been marked as holding images,
        // and both textures are sampled-ready.
        if( VulkanPipelineMaster.SharedPerPipelineDescriptorSet == null || VulkanPipelineMaster.SharedPipelineLayout == null ||
            !VulkanPipelineMaster.SharedPerPipelineSetHasImages || DiffuseTexture == null || DiffuseTexture.IsSampledReady == false || SpecularTexture == null || SpecularTexture.IsSampledReady == false )
            return;

        // The set is bound at index 1 of the shared layout, so the shaders' environment maps come
        // from this shared set.
        DescriptorSet[] sets = [VulkanPipelineMaster.SharedPerPipelineDescriptorSet.Value];
        fixed( DescriptorSet* pSetsPtr = sets )
        {
            _vk.CmdBindDescriptorSets(
                commandBuffer,
                PipelineBindPoint.Graphics,
                VulkanPipelineMaster.RequireSharedPipelineLayout( ),
                firstSet: 1,
                descriptorSetCount: 1,
                pSetsPtr,
                dynamicOffsetCount: 0,
                pDynamicOffsets: null );
        }
        base.DrawIndexed( layer, drawable, commandBuffer );
    }

    /// <summary>
    /// Texture upload here is deferred, so new textures arrive after this call returns. Pipeline
    /// creation happens in this call.
    /// </summary>
    public override unsafe void EnsurePipelineResources( )
    {
        if( _vk == null )
            return;

        // Triggers a reload when there is no diffuse texture or both views have zero handles. The
        // reload rereads the file and forces both maps to be recomputed. Otherwise only the
        // descriptors are refreshed.
        if( DiffuseTexture == null || ( DiffuseTexture.View.Handle == 0 && SpecularTexture.View.Handle == 0 ) )
        {
            if( HdriImage != null )
            {
                HdriImage.ReadFile( );
                AddTexturesFromHDRI( HdriImage, recomputeDiffuseMap: true, recomputeSpecularMap: true );
            }
        }
        else
        {
            UpdateHdriEnvironmentDescriptors( );
        }

        // Exits early only when both the opaque and transparent pipelines are valid. If either is
        // missing, both are torn down and rebuilt, so they stay a matched pair.
        if( MyPipeline != null && MyPipeline.Value.Handle != 0 && _transparentPipeline is { Handle: not 0 } )
            return;

        DestroyTransparentPipeline( );
        base.DeletePipelineResources( );

        if( VulkanPipelineMaster.SharedPipelineLayout == null )
        {
            // Without the shared layout, no pipeline is built and the method returns after
            // asserting.
            IwAssert.Fails( );
            return;
        }

        ShaderModule vertModule = CreateShaderModule( GetHdriVertexShaderSPIRV( ) );
        ShaderModule fragModule = CreateShaderModule( GetHdriFragmentShaderSPIRV( ) );

        PipelineShaderStageCreateInfo vert = CreateStandardVertexStage( vertModule );
        PipelineShaderStageCreateInfo frag = CreateStandardFragmentStage( fragModule );
        PipelineShaderStageCreateInfo* pStagesPtr = stackalloc PipelineShaderStageCreateInfo[] { vert, frag };

        // Stack storage filled by CreatePointNormalUVVertexInputCreateInfo; it must stay alive
        // until both pipelines are created within this frame.
        VertexInputAttributeDescription* pAttrs = stackalloc VertexInputAttributeDescription[3];
        VertexInputBindingDescription* pBinding = stackalloc VertexInputBindingDescription[1];
        PipelineVertexInputStateCreateInfo vertexInput = CreatePointNormalUVVertexInputCreateInfo( pAttrs, pBinding );

        PipelineInputAssemblyStateCreateInfo inputAssembly = CreateStandardInputAssembly( );

        // Viewport and scissor are fixed to the current swapchain extent. DeleteSwapchainResources
        // destroys both pipelines, and they are rebuilt here on the next call.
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
        // The two variants differ only in depth writes and the transparent flag used for blending.
        PipelineDepthStencilStateCreateInfo depthStencilOpaque = CreateSolidSectionDepthStencil( depthWriteEnable: true );
        PipelineDepthStencilStateCreateInfo depthStencilTransparent = CreateSolidSectionDepthStencil( depthWriteEnable: false );

        PipelineColorBlendAttachmentState colorBlendAttachmentOpaque = CreateMaterialColorBlendAttachment( transparent: false );
        PipelineColorBlendAttachmentState colorBlendAttachmentTransparent = CreateMaterialColorBlendAttachment( transparent: true );

        PipelineColorBlendStateCreateInfo colorBlendOpaque = new( )
        {
            SType = StructureType.PipelineColorBlendStateCreateInfo,
            LogicOpEnable = false,
            AttachmentCount = 1,
            PAttachments = &colorBlendAttachmentOpaque
        };

        PipelineColorBlendStateCreateInfo colorBlendTransparent = new( )
        {
            SType = StructureType.PipelineColorBlendStateCreateInfo,
            LogicOpEnable = false,
            AttachmentCount = 1,
            PAttachments = &colorBlendAttachmentTransparent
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
            PDepthStencilState = &depthStencilOpaque,
            PColorBlendState = &colorBlendOpaque,
            Layout = VulkanPipelineMaster.RequireSharedPipelineLayout( ),
            RenderPass = Graphics.Vulkan._renderPass,
            Subpass = 0
        };

        Result result = CreateGraphicsPipeline( in pipelineInfo, out Pipeline opaquePipeline );
        if( result != Result.Success )
        {
            _vk.DestroyShaderModule( _device, vertModule, null );
            _vk.DestroyShaderModule( _device, fragModule, null );
            throw new Exception( $"Failed to create opaque HDRI graphics pipeline: {result}" );
        }

        // The same create info is reused with only depth and blend state swapped. Every other
        // pointed-to local is still in scope.
        pipelineInfo.PDepthStencilState = &depthStencilTransparent;
        pipelineInfo.PColorBlendState = &colorBlendTransparent;

        Result transResult = CreateGraphicsPipeline( in pipelineInfo, out Pipeline transparentPipeline );

        // The modules are freed only after both creations, because both pipelines are built from
        // them.
        _vk.DestroyShaderModule( _device, vertModule, null );
        _vk.DestroyShaderModule( _device, fragModule, null );

        if( transResult != Result.Success )
        {
            // The opaque pipeline is destroyed so a failed rebuild leaves neither pipeline set.
            _vk.DestroyPipeline( _device, opaquePipeline, null );
            throw new Exception( $"Failed to create transparent HDRI graphics pipeline: {transResult}" );
        }

        // The fields are assigned only after both pipelines exist.
        MyPipeline = opaquePipeline;
        _transparentPipeline = transparentPipeline;
    }

    /// <summary>
    /// Runs on the deferred path: it ensures pipelines first and asserts on missing maps. Its
    /// images come from CreateImageFromBitmap rather than the radiance path. The commit result is
    /// ignored; a rejected pair is disposed in finally.
    /// </summary>
    public void SetHdriEnvironmentBitmaps( SKBitmap? diffuseMap, SKBitmap? specularMap )
    {
        if( _vk == null || Graphics.Vulkan == null )
            return;

        Graphics.Vulkan.RunAfterGpuIdleBeforeFrameRecording( ( ) =>
        {
            EnsurePipelineResources( );

            if( diffuseMap == null )
            {
                IwAssert.Fails( "No Diffuse Map" );
                return;
            }

            if( specularMap == null )
            {
                IwAssert.Fails( "No Specular Map" );
                return;
            }

            VulkanTextureInfo? newDiffuse = null;
            VulkanTextureInfo? newSpecular = null;
            try
            {
                newDiffuse = Graphics.Vulkan.CreateImageFromBitmap( diffuseMap );
                newSpecular = Graphics.Vulkan.CreateImageFromBitmap( specularMap );
                TryCommitHdriTextures( ref newDiffuse, ref newSpecular );
            }
            finally
            {
                newDiffuse?.Dispose( );
                newSpecular?.Dispose( );
            }
        } );
    }

    public void DrawHdriMesh( int indexCount, int indexOffset )
    {
    }

    public void DisposeOfHDRIImages( )
    {
        VulkanBackend? backend = Graphics.Vulkan;
        if( backend == null )
            return;

        // Disposal is deferred until the GPU is idle. Without a backend, nothing happens.
        backend.RunAfterGpuIdleBeforeFrameRecording( DisposeOfHDRIImagesCore );
    }

    private void DisposeOfHDRIImagesCore( )
    {
        // Dummy images are bound first, so the shared set never refers to views that are about to
        // be destroyed.
        VulkanPipelineMaster.BindDummyImagesToSharedPerPipelineSet( );

        DiffuseTexture?.Dispose( );
        SpecularTexture?.Dispose( );
        DiffuseTexture = null;
        SpecularTexture = null;
    }

    public override void DeletePipelineResources( )
    {
        // The transparent pipeline is destroyed at once, while texture release is queued and
        // happens later.
        DestroyTransparentPipeline( );
        DisposeOfHDRIImages( );
        base.DeletePipelineResources( );
    }

    /// <summary>
    /// Unlike DeletePipelineResources, this rebuilds only the pipelines, whose viewport depends on
    /// the swapchain extent.
    /// </summary>
    public override void DeleteSwapchainResources( )
    {
        // Leave DiffuseTexture / SpecularTexture in place.
        DestroyTransparentPipeline( );
        base.DeletePipelineResources( );
    }
}
