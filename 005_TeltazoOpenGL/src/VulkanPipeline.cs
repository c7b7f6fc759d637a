/*
 * Provides the base for Vulkan graphics pipelines that draw meshes held in four layers: it builds
 * pipeline state, creates each pipeline together with a depth-disabled twin, and records draw
 * commands into a command buffer. Meshes are queued on the layer arrays, and OnRender walks one
 * layer and calls DrawIndexed per mesh. DrawIndexed picks the scene or twin pipeline through
 * GetPipelineForLayer, fills the shared push-constant data in VulkanPipelineMaster, binds
 * descriptor sets and issues indexed draws for the subsets this pipeline owns.
 * DrawInstancedPrimitives is the vertex-buffer-free path for pipelines built by
 * CreateExpandedRenderPipeline. Shader bytecode comes from LoadSpirv, with helpers that rebuild
 * stale SPIR-V through glslangValidator, and DeletePipelineResources destroys the twins before the
 * scene pipeline.
 */
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL;

/// <summary>
/// Base class for Vulkan shader-pipeline origins.
/// </summary>
public class VulkanPipeline : IDisposable
{
    /// <summary>
    /// Set once Dispose has run, so a second Dispose returns early without touching Vulkan again.
    /// </summary>
    protected bool _disposed = false;
    protected int IndexCount;

    #region Vulkan Resources

    /// <summary>
    /// _vk and _device are read through Graphics.Vulkan on every access rather than cached, so each
    /// use sees the current device object.
    /// </summary>
    protected Silk.NET.Vulkan.Vk _vk => Graphics.Vulkan._vk;
    protected Silk.NET.Vulkan.Device _device => Graphics.Vulkan._device;
    /// <summary>
    /// Cleared by DeletePipelineResources; nothing in this class sets it to true, so setting it is
    /// left to derived pipelines.
    /// </summary>
    protected bool ResourcesAreInitized { get; set; } = false;

    /// <summary>
    /// Most pipelines use the scene/MVP matrices. Text and AR overlay pipelines override this.
    /// </summary>
    public virtual bool UsesModelViewProjectionMatrices() => true;

    /// <summary>
    /// Framebuffer/swapchain extent used by HUD and AR overlay pipelines. Vulkan clip space is
    /// measured in swapchain pixels, so they must not use physical display size on HiDPI screens.
    /// </summary>
    protected static (int w, int h) GetFramebufferPixelSize()
    {
        // Falls through three sources in order: a positive swapchain size, then a positive
        // viewport size from MeshFactory, then a fixed 1024 by 768, so callers never receive a
        // zero or negative extent. A swapchain reporting (0, 600) is rejected as a whole and the
        // next source is tried.
        if (Graphics.Vulkan != null)
        {
            var swapchain = Graphics.Vulkan.GetSwapchainSize();
            if (swapchain.Item1 > 0 && swapchain.Item2 > 0)
                return swapchain;
        }

        var (w, h) = MeshFactory.Instance.GetViewportSize();
        if (w > 0 && h > 0)
            return (w, h);
        return (1024, 768);
    }

    /// <summary>
    /// Converts a UI size to framebuffer pixels through Graphics.Vulkan; a size of zero or less, or
    /// a missing Vulkan instance, returns the input unchanged. DrawInstancedPrimitives relies on
    /// that pass-through, since a zero edge width stays zero and then triggers its line-width
    /// fallback.
    /// </summary>
    protected static float ToFramebufferSize(float uiSize)
    {
        if (Graphics.Vulkan == null || uiSize <= 0f)
            return uiSize;
        return Graphics.Vulkan.UiSizeToFramebuffer(uiSize);
    }
    public string Name { get; }
    /// <summary>
    /// Scene pipeline used by GetPipelineForLayer and DrawArrays; a null value or a zero handle
    /// makes those draw calls return without recording anything.
    /// </summary>
    public Silk.NET.Vulkan.Pipeline? MyPipeline { get; set; }

    /// <summary>
    /// Maps the handle of each scene pipeline created through CreateGraphicsPipeline to its twin
    /// built with depth test and depth write off. Dictionary.Add throws on a repeated key, and
    /// entries leave the map only in DeletePipelineResources, which also destroys the twins.
    /// </summary>
    private readonly Dictionary<ulong, Silk.NET.Vulkan.Pipeline> _overlayPipelines = new();

    /// <summary>
    /// Layer 0: Opaque back-to-front.
    /// </summary>
    public IwTArray<ShaderIBMesh> OpaqueLayer { get; private set; } = new IwTArray<ShaderIBMesh>();

    /// <summary>
    /// Layer 1: Transparent front-to-back.
    /// </summary>
    public IwTArray<ShaderIBMesh> TransparencyLayer { get; private set; } = new IwTArray<ShaderIBMesh>();

    /// <summary>
    /// Layer 2: Unsorted, no depth test.
    /// </summary>
    public IwTArray<ShaderIBMesh> NoZBufferLayer { get; private set; } = new IwTArray<ShaderIBMesh>();

    /// <summary>
    /// Layer 3: Unsorted, no depth test/write.
    /// </summary>
    public IwTArray<ShaderIBMesh> MustSeeGizmoLayer { get; private set; } = new IwTArray<ShaderIBMesh>();

    /// <summary>
    /// Drawable layers indexed by IconLayerIndexEnum.
    /// </summary>
    public IwTArray<IwTArray<ShaderIBMesh>> DrawableLayers { get; set; } = new IwTArray<IwTArray<ShaderIBMesh>>();

    public VulkanPipeline(string name)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        MyPipeline = null;

        // The add order fixes the layer indices 0 to 3 that OnRender, SelectPipelineForLayer and
        // the layer > 1 tests rely on. DrawableLayers has a public setter, and
        // ClearAllMeshesOnAllLayers resets the four layer properties, not whatever a replacement
        // list holds.
        DrawableLayers.Add(OpaqueLayer);
        DrawableLayers.Add(TransparencyLayer);
        DrawableLayers.Add(NoZBufferLayer);
        DrawableLayers.Add(MustSeeGizmoLayer);
    }

    /// <summary>
    /// Creates the requested pipeline and, when it qualifies, a second pipeline from the same
    /// description with depth testing and depth writing switched off, which SelectPipelineForLayer
    /// hands out for layers 2 and 3.
    /// </summary>
    protected unsafe Silk.NET.Vulkan.Result CreateGraphicsPipeline(in Silk.NET.Vulkan.GraphicsPipelineCreateInfo info, out Silk.NET.Vulkan.Pipeline pipeline)
    {
        VulkanOverlayDiagnostics.PipelineCreating(Name, info);
        var result = _vk.CreateGraphicsPipelines(_device, default, 1, info, null, out pipeline);
        VulkanOverlayDiagnostics.PipelineCreationFailed(Name, result, info.RenderPass);
        // No twin is made when creation failed, when there is no depth-stencil state, or when the
        // render pass is neither the main pass nor the picking pass; the first result is then
        // returned as is.
        if (result != Silk.NET.Vulkan.Result.Success
            || info.PDepthStencilState == null
            || (info.RenderPass.Handle != Graphics.Vulkan._renderPass.Handle
                && info.RenderPass.Handle != Graphics.Vulkan._pickingRenderPass.Handle))
        {
            return result;
        }

        // A copy of the caller's depth-stencil state, so the flags changed below leave the
        // caller's structure untouched.
        var depthState = *info.PDepthStencilState;
        bool scalarDepth = depthState.DepthTestEnable || depthState.DepthWriteEnable;
        // A pipeline that neither tests nor writes depth already behaves like its twin, so none is
        // created and no map entry exists; SelectPipelineForLayer then keeps the scene pipeline on
        // every layer.
        if (!scalarDepth)
            return result;

        depthState.DepthTestEnable = false;
        depthState.DepthWriteEnable = false;
        var overlayInfo = info;
        // Points the copied create info at the stack-local depth state; the pointer is only read
        // during the synchronous CreateGraphicsPipelines call below.
        overlayInfo.PDepthStencilState = &depthState;
        VulkanOverlayDiagnostics.PipelineCreating(Name + " (overlay)", overlayInfo);
        var overlayResult = _vk.CreateGraphicsPipelines(
            _device,
            default,
            1,
            overlayInfo,
            null,
            out var overlayPipeline);
        VulkanOverlayDiagnostics.PipelineCreationFailed(Name, overlayResult, info.RenderPass);
        // Diagnostics for the twin are reported only when the caller supplied a viewport array to
        // read from.
        if (info.PViewportState != null && info.PViewportState->PViewports != null)
        {
            VulkanOverlayDiagnostics.PipelineCreated(
                Name,
                overlayResult,
                overlayPipeline.Handle,
                info.RenderPass,
                depthState,
                *info.PViewportState->PViewports);
        }
        // When the twin fails, the scene pipeline is destroyed too and the out value reset to
        // default, so a caller gets either both pipelines or neither, together with the twin's
        // error code.
        if (overlayResult != Silk.NET.Vulkan.Result.Success)
        {
            _vk.DestroyPipeline(_device, pipeline, null);
            pipeline = default;
            return overlayResult;
        }

        // Keyed by the scene pipeline handle so SelectPipelineForLayer can find the twin from
        // MyPipeline or from any pipeline a subclass selects. The returned result is the scene
        // pipeline's Success.
        _overlayPipelines.Add(pipeline.Handle, overlayPipeline);
        return result;
    }

    /// <summary>
    /// Pointer form for callers that fill a Vulkan-style output slot; it writes the slot even on
    /// failure, which leaves the default handle there when the twin fails.
    /// </summary>
    protected unsafe Silk.NET.Vulkan.Result CreateGraphicsPipeline(in Silk.NET.Vulkan.GraphicsPipelineCreateInfo info, Silk.NET.Vulkan.Pipeline* pipeline)
    {
        var result = CreateGraphicsPipeline(info, out var createdPipeline);
        *pipeline = createdPipeline;
        return result;
    }

    #endregion

    #region Clear Drawable Layers

    /// <summary>
    /// Clears every drawable layer.
    /// </summary>
    public void ClearAllMeshesOnAllLayers()
    {
        // ReSet is called on each of the four layer properties; the meshes themselves are not
        // disposed here.
        OpaqueLayer.ReSet();
        TransparencyLayer.ReSet();
        NoZBufferLayer.ReSet();
        MustSeeGizmoLayer.ReSet();
    }

    #endregion

    #region Render

    /// <summary>
    /// Processes and renders meshes in the active Vulkan command buffer.
    /// </summary>
    public void OnRender(Silk.NET.Vulkan.CommandBuffer commandBuffer, int layer)
    {
        // layer indexes DrawableLayers directly, so callers pass 0 to 3 in the constructor order.
        // Null entries and meshes whose CanRender is false are passed over.
        var drawableLayer = DrawableLayers[layer];
        VulkanOverlayDiagnostics.Queue(Name, layer, drawableLayer.Size);
        foreach (var drawable in drawableLayer)
        {
            if (drawable is not null && drawable.CanRender)
                DrawIndexed(layer, drawable, commandBuffer);
        }
    }

    /// <summary>
    /// Subclasses can override this to choose a pipeline per effect; the base version feeds
    /// MyPipeline through SelectPipelineForLayer.
    /// </summary>
    protected virtual Silk.NET.Vulkan.Pipeline? GetPipelineForLayer(int layer) => SelectPipelineForLayer(layer, MyPipeline);

    /// <summary>
    /// Layer-specific overlays reuse the pipeline selected for a scene effect.
    /// </summary>
    protected Silk.NET.Vulkan.Pipeline? SelectPipelineForLayer(int layer, Silk.NET.Vulkan.Pipeline? scenePipeline)
    {
        // Only layers 2 and 3 switch to the depth-off twin. Example: scene pipeline H with twin T
        // gives T on layer 3 and H on layers 0 and 1; a pipeline without a twin is returned for
        // every layer.
        if (layer > 1 && scenePipeline.HasValue && _overlayPipelines.TryGetValue(scenePipeline.Value.Handle, out var overlayPipeline))
            return overlayPipeline;

        return scenePipeline;
    }

    /// <summary>
    /// Decides whether this pipeline instance owns a subset on the given layer by comparing it, by
    /// reference, with the pipeline VulkanPipelineMaster.Pipelines holds for the subset's effect.
    /// </summary>
    private bool DrawsSubsetOnLayer(ShaderIBSubset subset, int layer)
    {
        // On layer 0 a subset carrying a volume-clipper opaque effect belongs only to the pipeline
        // of that effect, whatever its LayerIndexForDrawing and Effect are, so its regular effect
        // pipeline never draws it on layer 0.
        if (layer == 0
            && subset.VolumeClipperOpaqueEffect is { } volumeClipperEffect)
        {
            return ReferenceEquals(VulkanPipelineMaster.Pipelines[(int)volumeClipperEffect], this);
        }

        // Otherwise both the subset's drawing layer and the pipeline registered for its Effect
        // must match this call.
        return subset.LayerIndexForDrawing == layer
               && ReferenceEquals(VulkanPipelineMaster.Pipelines[(int)subset.Effect], this);
    }

    /// <summary>
    /// Records draws for one mesh: binds the pipeline, the vertex buffer and the 32-bit index
    /// buffer once, then for the base transform and each instance matrix walks all subsets, fills
    /// the push-constant block and issues one indexed draw per subset this pipeline owns on the
    /// layer.
    /// </summary>
    public virtual unsafe void DrawIndexed(int layer, ShaderIBMesh drawable, Silk.NET.Vulkan.CommandBuffer commandBuffer)
    {
        // A mesh without an uploaded vertex or index buffer records nothing.
        if (drawable.VBMesh.VulkanVBO == null || drawable.VulkanIBO == null)
            return;

        // The uploaded count is used when it is zero or more; a negative UploadedIndexCount falls
        // back to the CPU-side index list size, and this value bounds every subset range below.
        int indexCount = drawable.UploadedIndexCount >= 0
            ? drawable.UploadedIndexCount
            : drawable.Indices.Size;

        // Get viewport size once for this drawable.
        var (vpWidthInt, vpHeightInt) = GetFramebufferPixelSize();

        var vertexBuffer = drawable.VBMesh.VulkanVBO.Buffer;

        Silk.NET.Vulkan.Pipeline pipeline;
        var selectedPipeline = GetPipelineForLayer(layer);
        // A null or zero-handle pipeline ends the call before any command is recorded.
        if (selectedPipeline is not { Handle: not 0 } nonZeroPipeline)
            return;

        pipeline = nonZeroPipeline;

        _vk.CmdBindPipeline(commandBuffer, Silk.NET.Vulkan.PipelineBindPoint.Graphics, pipeline);

        ulong offset = 0;
        _vk.CmdBindVertexBuffers(commandBuffer, 0, 1, &vertexBuffer, &offset);

        var indexBuffer = drawable.VulkanIBO.Buffer;
        _vk.CmdBindIndexBuffer(commandBuffer, indexBuffer, 0, Silk.NET.Vulkan.IndexType.Uint32);

        // One-slot stack array reused for every single descriptor-set bind in the loop.
        var tempSet = stackalloc Silk.NET.Vulkan.DescriptorSet[1];

        // The loop starts at -1 so the first pass draws with ObjectToWorldTransform alone; each
        // later pass draws instance inst with ObjectToWorldTransform multiplied by that instance
        // matrix. A mesh with two instance matrices is therefore drawn three times.
        for (int inst = -1; inst < drawable.InstanceMatrices.Size; inst++)
        {
            var copyMatrix = drawable.ObjectToWorldTransform;
            uint numIndices = 0;
            if (inst > -1)
            {
                var instMatrix = drawable.InstanceMatrices[inst];
                float[] r = drawable.ObjectToWorldTransform;
                float[] g = instMatrix;
                // A fresh 16-float array per instance, so copyMatrix never aliases the mesh's own
                // transform array.
                var tmp = new float[16];
                GLSLShader.Matrix4x4Mult(r, g, tmp);
                copyMatrix = tmp;
            }

            VulkanPipelineMaster.SetPushModelMatrix(copyMatrix);

            foreach (var subset in drawable.Subsets)
            {
                // Scales the index list size by the pass number: for 300 triangle indices it gives
                // 0, 300 and 600 for passes -1, 0 and 1, and the triangle branch below divides 600
                // into 200. The value ends up as the last argument of SetPushPixelSize.
                numIndices = (uint)(drawable.Indices.Size * (inst + 1));
                if (DrawsSubsetOnLayer(subset, layer))
                {
                    // A subset with a negative start, an end before its start, or a start past the
                    // uploaded index count is skipped, and an end past that count is clamped below,
                    // so it can never read outside the index buffer.
                    if (subset.StartIndex < 0 || subset.EndIndex < subset.StartIndex || subset.StartIndex >= indexCount)
                        continue;

                    // Edge and vertex meshes pass their pixel size times ScaleFactor through
                    // ToFramebufferSize; triangle meshes keep 1.
                    float screenSizeFactor = 1;
                    if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshEdge)
                        screenSizeFactor = ToFramebufferSize(subset.ScreenSizeInPixels * subset.ScaleFactor);
                    else if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshVertex)
                        screenSizeFactor = ToFramebufferSize(subset.ScreenSizeInPixels * subset.ScaleFactor);

                    // Builds one float of display flags: 1 for an override colour, plus 100 on
                    // layers 2 and 3, plus 20 on layer 0 or 30 on layer 1 for a volume-clipper
                    // subset, or else plus 10 on layer 1 for the four listed material effects.
                    // Example: Phong with override colour on layer 1 gives 11; a subset on layer 3
                    // without override gives 100.
                    float overrideColorFlag = 0;
                    if (subset.OverrideColor)
                        overrideColorFlag = 1;

                    if (layer > 1)
                        overrideColorFlag = overrideColorFlag + 100;

                    if (layer <= 1 && subset.VolumeClipperOpaqueEffect is not null)
                        overrideColorFlag += layer == 0 ? 20 : 30;
                    else if (layer == 1
                             && (subset.Effect == BuiltInVulkanEffects.OrenNayerMaterials
                                 || subset.Effect == BuiltInVulkanEffects.OrenNayerMaterialsTransparent
                                 || subset.Effect == BuiltInVulkanEffects.HDRI
                                 || subset.Effect == BuiltInVulkanEffects.Phong))
                        overrideColorFlag += 10;

                    VulkanPipelineMaster.SetPushDisplayFlags(overrideColorFlag);
                    VulkanPipelineMaster.SetPushZPushForward(drawable.ZPushForward);
                    VulkanPipelineMaster.SetPushUniqueID((uint)subset.ObjectID);

                    // Five effects read material data; Cavity reads it but takes no material
                    // reference, so it gets a diffuse-texture switch instead further down.
                    bool usesMaterialBuffer = subset.Effect == BuiltInVulkanEffects.OrenNayerMaterials
                                              || subset.Effect == BuiltInVulkanEffects.OrenNayerMaterialsTransparent
                                              || subset.Effect == BuiltInVulkanEffects.HDRI
                                              || subset.Effect == BuiltInVulkanEffects.Phong
                                              || subset.Effect == BuiltInVulkanEffects.Cavity;
                    bool supportsMaterialDiffuseTexture = subset.Effect == BuiltInVulkanEffects.OrenNayerMaterials
                                                          || subset.Effect == BuiltInVulkanEffects.OrenNayerMaterialsTransparent
                                                          || subset.Effect == BuiltInVulkanEffects.HDRI
                                                          || subset.Effect == BuiltInVulkanEffects.Phong;
                    var sourceMaterialDefinition = subset.MaterialInstance?.BaseMaterial?.MaterialDef;
                    bool isCavity = subset.Effect == BuiltInVulkanEffects.Cavity;
                    // A material definition is required. Cavity counts only a diffuse texture; the
                    // other effects count any texture when global material textures are available,
                    // and only supported ones otherwise. Without such a texture no per-material
                    // descriptor is fetched.
                    bool materialHasSupportedTexture = sourceMaterialDefinition is not null
                                                       && (isCavity
                                                           ? sourceMaterialDefinition.DiffuseTexture is not null
                                                           : VulkanGlobalMaterialTextures.IsAvailable
                                                               ? VulkanMaterialTextureDescriptor.HasAnyTexture(sourceMaterialDefinition)
                                                               : VulkanMaterialTextureDescriptor.HasSupportedTexture(sourceMaterialDefinition));
                    var materialDescriptor = usesMaterialBuffer && materialHasSupportedTexture
                        ? VulkanMaterialTextureDescriptor.GetCached(subset.MaterialInstance)
                        : null;
                    // Cavity always needs a descriptor set in slot 3; the four reference-based
                    // effects need it only when global material textures are not available.
                    bool needsGlobalMaterialTextures = usesMaterialBuffer
                                                       && (!supportsMaterialDiffuseTexture || !VulkanGlobalMaterialTextures.IsAvailable);
                    bool materialDescriptorIsValid = materialDescriptor?.IsValid == true;
                    bool materialDiffuseTextureAvailable = materialDescriptorIsValid
                        && materialDescriptor!.IsTextureAvailable(Teltazo.SolidsSharp.Core.IwMaterialTextureSlot.Diffuse);
                    // Slot 3 gets the material's own descriptor set when it is valid, else a dummy
                    // texture set; if even the dummy set cannot be bound, the subset is skipped
                    // without drawing.
                    if (needsGlobalMaterialTextures)
                    {
                        if (materialDescriptorIsValid)
                        {
                            tempSet[0] = materialDescriptor!.DescriptorSet;
                            _vk.CmdBindDescriptorSets(commandBuffer,
                                Silk.NET.Vulkan.PipelineBindPoint.Graphics,
                                VulkanPipelineMaster.RequireSharedPipelineLayout(),
                                3,
                                1,
                                tempSet,
                                0,
                                null);
                        }
                        else if (!VulkanPipelineMaster.BindDummyTextureSet(commandBuffer))
                        {
                            continue;
                        }
                    }

                    // Reference-based effects push the subset's material buffer reference; Cavity
                    // instead pushes whether a valid diffuse texture exists; other effects push
                    // neither.
                    if (supportsMaterialDiffuseTexture)
                        VulkanPipelineMaster.SetPushMaterialReference(subset.MaterialBufferReference);
                    else if (usesMaterialBuffer)
                        VulkanPipelineMaster.SetPushDiffuseTextureEnabled(materialDiffuseTextureAvailable);

                    // Converts index figures to primitive figures: edges use two indices each and
                    // triangles three, while vertex meshes use one. Example: a triangle subset
                    // starting at index 90 pushes a primitive base of 30.
                    if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshEdge)
                    {
                        numIndices /= 2;
                        VulkanPipelineMaster.SetPushPrimitiveBase((uint)subset.StartIndex / 2u);
                    }
                    else if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshVertex)
                    {
                        VulkanPipelineMaster.SetPushPrimitiveBase((uint)subset.StartIndex);
                    }
                    else if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshTriangle)
                    {
                        numIndices /= 3;
                        VulkanPipelineMaster.SetPushPrimitiveBase((uint)subset.StartIndex / 3u);
                    }

                    // Colours are refreshed from the material before the fallback test. A fully
                    // transparent subset without a material instance is given a white front and a
                    // (1, 0.5, 1) back colour, written back to the subset so it persists for later
                    // frames.
                    subset.RefreshMaterialAppearance(false);
                    if (subset.Color.A == 0 && subset.MaterialInstance is null)
                    {
                        subset.Color = new ColorVector4f(1f, 1f, 1f, 1f);
                        subset.ColorBack = new ColorVector4f(1f, 0.5f, 1f, 1f);
                    }

                    // Copies are used so the material opacity replaces only the pushed alpha, not
                    // the subset's stored colours.
                    var pushColor = subset.Color;
                    var pushColorBack = subset.ColorBack;
                    if (sourceMaterialDefinition is not null)
                    {
                        // The model's shader opacity governs projection blending.
                        float materialOpacity = subset.PushOpacity;
                        pushColor.A = materialOpacity;
                        pushColorBack.A = materialOpacity;
                    }

                    VulkanPipelineMaster.SetPushColors(pushColor, pushColorBack);
                    VulkanPipelineMaster.SetPushPixelSize(vpWidthInt, vpHeightInt, screenSizeFactor, numIndices);
                    if (supportsMaterialDiffuseTexture)
                        VulkanPipelineMaster.SetPushMaterialClipperObjectID((uint)subset.ObjectID);

                    // The pipeline is queried again per subset; a null result asserts and abandons
                    // the rest of this mesh, including the remaining subsets and instances, and a
                    // zero handle also returns at once.
                    var subsetPipeline = GetPipelineForLayer(layer);
                    if (subsetPipeline == null)
                    {
                        IwAssert.Fails();
                        return;
                    }
                    pipeline = subsetPipeline.Value;
                    if (pipeline.Handle == 0)
                        return;
                    var flagsInfo = subset.IBMesh.VulkanShaderFlagsSSBO;
                    // The draw is issued only when the index mesh has a valid shader-flags
                    // descriptor; otherwise the push values set above go unused and nothing is
                    // drawn for this subset.
                    if (flagsInfo is { } flags && VulkanPipelineMaster.IsMeshFlagsDescriptorValid(flags))
                    {
                        // Binds the mesh flags buffer to set 2 of the shared layout, the same slot
                        // DrawInstancedPrimitives uses.
                        tempSet[0] = flags.DescriptorSet;
                        Graphics.Vulkan._vk.CmdBindDescriptorSets(commandBuffer,
                            Silk.NET.Vulkan.PipelineBindPoint.Graphics,
                            VulkanPipelineMaster.RequireSharedPipelineLayout(),
                            2,
                            1,
                            tempSet,
                            0,
                            null);

                        // Pins the shared push buffer and uploads its first 128 bytes for both
                        // vertex and fragment stages; it comes after every SetPush call for the
                        // subset so the draw sees this subset's values.
                        fixed (float* pColors = VulkanPipelineMaster._pushModelColorsID)
                        {
                            _vk.CmdPushConstants(commandBuffer,
                                VulkanPipelineMaster.RequireSharedPipelineLayout(),
                                Silk.NET.Vulkan.ShaderStageFlags.VertexBit | Silk.NET.Vulkan.ShaderStageFlags.FragmentBit,
                                0,
                                128,
                                pColors);
                        }

                        // The end is clamped to the uploaded count, while the start has already
                        // been checked to lie below it. Example: start 60, end 150, uploaded 120
                        // draws 60 indices from index 60, as one instance with no vertex offset.
                        int subsetIndexCount = Math.Min(subset.EndIndex, indexCount) - subset.StartIndex;
                        _vk.CmdDrawIndexed(commandBuffer, (uint)subsetIndexCount, 1, (uint)subset.StartIndex, 0, 0);
                        VulkanOverlayDiagnostics.Issued(
                            Name,
                            layer,
                            false,
                            drawable,
                            subset,
                            (uint)subsetIndexCount,
                            1,
                            (uint)subset.StartIndex,
                            screenSizeFactor,
                            pipeline.Handle);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws without vertex or index buffers: every source primitive of inputPrimitiveArity indices
    /// becomes generatedInstancesPerSource instances of generatedVerticesPerInstance vertices, with
    /// per-primitive data reached through the descriptor sets bound in slots 2 and 4.
    /// </summary>
    protected unsafe void DrawInstancedPrimitives(
        int layer,
        ShaderIBMesh drawable,
        Silk.NET.Vulkan.CommandBuffer commandBuffer,
        int inputPrimitiveArity,
        int generatedVerticesPerInstance,
        int generatedInstancesPerSource = 1)
    {
        // Zero or negative counts, or a missing or invalid flags or primitive-record descriptor,
        // skip the whole mesh and log the reason.
        if (inputPrimitiveArity <= 0
            || generatedVerticesPerInstance <= 0
            || generatedInstancesPerSource <= 0
            || drawable.VulkanShaderFlagsSSBO is not { } flagsInfo
            || drawable.VulkanPrimitiveRecordsSSBO is not { } primitiveInfo
            || !VulkanPipelineMaster.IsMeshFlagsDescriptorValid(flagsInfo)
            || !VulkanPipelineMaster.IsPrimitiveRecordDescriptorValid(primitiveInfo))
        {
            VulkanOverlayDiagnostics.Skip(Name, layer, "invalid-arity-or-flags-record-descriptors");
            return;
        }

        var (vpWidthInt, vpHeightInt) = GetFramebufferPixelSize();
        var selectedPipeline = GetPipelineForLayer(layer);
        if (selectedPipeline is not { Handle: not 0 } instancedPipeline)
        {
            VulkanOverlayDiagnostics.Skip(Name, layer, "missing-pipeline");
            return;
        }

        // Pipeline and both descriptor sets are bound once per mesh, before the instance loop,
        // since nothing below changes them.
        _vk.CmdBindPipeline(commandBuffer, Silk.NET.Vulkan.PipelineBindPoint.Graphics, instancedPipeline);
        var sets = stackalloc Silk.NET.Vulkan.DescriptorSet[1];
        sets[0] = flagsInfo.DescriptorSet;
        _vk.CmdBindDescriptorSets(commandBuffer,
            Silk.NET.Vulkan.PipelineBindPoint.Graphics,
            VulkanPipelineMaster.RequireSharedPipelineLayout(),
            2,
            1,
            sets,
            0,
            null);
        sets[0] = primitiveInfo.DescriptorSet;
        _vk.CmdBindDescriptorSets(commandBuffer,
            Silk.NET.Vulkan.PipelineBindPoint.Graphics,
            VulkanPipelineMaster.RequireSharedPipelineLayout(),
            4,
            1,
            sets,
            0,
            null);

        // As in DrawIndexed, pass -1 uses ObjectToWorldTransform alone and each later pass
        // combines it with one instance matrix.
        for (int instanceIndex = -1; instanceIndex < drawable.InstanceMatrices.Size; instanceIndex++)
        {
            var modelMatrix = drawable.ObjectToWorldTransform;
            if (instanceIndex > -1)
            {
                float[] combined = new float[16];
                GLSLShader.Matrix4x4Mult(drawable.ObjectToWorldTransform,
                    drawable.InstanceMatrices[instanceIndex],
                    combined);
                modelMatrix = combined;
            }

            VulkanPipelineMaster.SetPushModelMatrix(modelMatrix);

            foreach (var subset in drawable.Subsets)
            {
                // Only the drawing layer is checked here; unlike DrawIndexed, this path does not
                // compare the subset's effect with this pipeline.
                if (subset.LayerIndexForDrawing != layer)
                {
                    VulkanOverlayDiagnostics.Skip(Name, layer, "subset-on-other-layer");
                    continue;
                }

                // The subset's index span must be a positive whole multiple of the arity; for
                // arity 2, a span of 20 passes while a span of 21 or 0 is skipped.
                int pairCount = subset.EndIndex - subset.StartIndex;
                if (pairCount <= 0 || pairCount % inputPrimitiveArity != 0)
                {
                    VulkanOverlayDiagnostics.Skip(Name, layer, "empty-or-unaligned-subset");
                    continue;
                }

                float screenSizeFactor = 1f;
                if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshEdge
                    || subset.IBMesh.MeshType == MeshPrimitiveType.MeshVertex)
                {
                    screenSizeFactor = ToFramebufferSize(subset.ScreenSizeInPixels * subset.ScaleFactor);
                }

                // An edge subset whose computed width is zero or less falls back to the mesh
                // LineWidth, raised to at least 1 before conversion.
                if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshEdge && screenSizeFactor <= 0f)
                    screenSizeFactor = ToFramebufferSize(Math.Max(drawable.LineWidth, 1f));

                // Same pass-scaled count as in DrawIndexed, divided by 2 for edges and 3 for
                // triangles, and pushed through SetPushPixelSize.
                uint drawCount = (uint)(drawable.Indices.Size * (instanceIndex + 1));
                uint primitiveBase = 0;
                if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshEdge)
                {
                    drawCount /= 2u;
                    primitiveBase = (uint)(subset.StartIndex / 2);
                }
                else if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshVertex)
                {
                    primitiveBase = (uint)subset.StartIndex;
                }
                else if (subset.IBMesh.MeshType == MeshPrimitiveType.MeshTriangle)
                {
                    drawCount /= 3u;
                    primitiveBase = (uint)(subset.StartIndex / 3);
                }

                // Only the override and overlay-layer parts of the flag encoding apply here; the
                // 10, 20 and 30 material and clipper values are not added.
                float overrideColor = subset.OverrideColor ? 1f : 0f;
                if (layer > 1)
                    overrideColor += 100f;

                VulkanPipelineMaster.SetPushDisplayFlags(overrideColor);
                VulkanPipelineMaster.SetPushZPushForward(drawable.ZPushForward);
                VulkanPipelineMaster.SetPushUniqueID((uint)subset.ObjectID);
                VulkanPipelineMaster.SetPushPrimitiveBase(primitiveBase);

                // The fallback colours here depend only on a zero alpha, with no check for a
                // material instance.
                if (subset.Color.A == 0)
                {
                    subset.Color = new ColorVector4f(1f, 1f, 1f, 1f);
                    subset.ColorBack = new ColorVector4f(1f, 0.5f, 1f, 1f);
                }

                VulkanPipelineMaster.SetPushColors(subset.Color, subset.ColorBack);
                VulkanPipelineMaster.SetPushPixelSize(vpWidthInt, vpHeightInt, screenSizeFactor, drawCount);

                fixed (float* pColors = VulkanPipelineMaster._pushModelColorsID)
                {
                    _vk.CmdPushConstants(commandBuffer,
                        VulkanPipelineMaster.RequireSharedPipelineLayout(),
                        Silk.NET.Vulkan.ShaderStageFlags.VertexBit | Silk.NET.Vulkan.ShaderStageFlags.FragmentBit,
                        0,
                        128,
                        pColors);
                }

                // Worked example: arity 2, 6 generated vertices, 1 instance per source, start 10,
                // end 30 gives 10 source primitives, so 6 vertices times 10 instances starting at
                // instance 5; with 2 instances per source it becomes 20 instances starting at 10.
                uint instanceCount = (uint)(pairCount / inputPrimitiveArity);
                _vk.CmdDraw(commandBuffer,
                    (uint)generatedVerticesPerInstance,
                    instanceCount * (uint)generatedInstancesPerSource,
                    0,
                    (uint)(subset.StartIndex / inputPrimitiveArity * generatedInstancesPerSource));
                VulkanOverlayDiagnostics.Issued(
                    Name,
                    layer,
                    true,
                    drawable,
                    subset,
                    (uint)generatedVerticesPerInstance,
                    instanceCount * (uint)generatedInstancesPerSource,
                    (uint)(subset.StartIndex / inputPrimitiveArity * generatedInstancesPerSource),
                    screenSizeFactor,
                    instancedPipeline.Handle);
            }
        }
    }

    #endregion

    #region DrawArrays

    /// <summary>
    /// Draws vertexCount non-indexed vertices from vertexOffset into the current frame's command
    /// buffer, binding MyPipeline directly so no overlay twin is chosen, and pushing whatever the
    /// shared push buffer currently holds.
    /// </summary>
    public unsafe void DrawArrays(MeshPrimitiveType primitiveType, int vertexCount, int vertexOffset)
    {
        IwAssert.Fails();
        if (_vk == null)
            return;

        // The command buffer is picked by the current frame index, so this has to run while that
        // frame's buffer is recording.
        var commandBuffer = Graphics.Vulkan._commandBuffers[(int)Graphics.Vulkan._currentFrame];

        Silk.NET.Vulkan.Pipeline pipeline;
        if (MyPipeline is { Handle: not 0 } directPipeline)
            pipeline = directPipeline;
        else
            return;

        _vk.CmdBindPipeline(commandBuffer, Silk.NET.Vulkan.PipelineBindPoint.Graphics, pipeline);

        fixed (float* pColors = VulkanPipelineMaster._pushModelColorsID)
        {
            _vk.CmdPushConstants(commandBuffer,
                VulkanPipelineMaster.RequireSharedPipelineLayout(),
                Silk.NET.Vulkan.ShaderStageFlags.VertexBit | Silk.NET.Vulkan.ShaderStageFlags.FragmentBit,
                0,
                128,
                pColors);
        }

        _vk.CmdDraw(commandBuffer, (uint)vertexCount, 1, (uint)vertexOffset, 0);
        VulkanOverlayDiagnostics.IssuedDirect(
            Name,
            commandBuffer,
            pipeline.Handle,
            false,
            (uint)vertexCount,
            1,
            (uint)vertexOffset);
    }
    #endregion

    #region Dynamic Rendering Helpers

    /// <summary>
    /// Primitive restart stays off, so every index in the buffer names a real vertex.
    /// </summary>
    public Silk.NET.Vulkan.PipelineInputAssemblyStateCreateInfo CreateStandardInputAssembly(Silk.NET.Vulkan.PrimitiveTopology topologyType = Silk.NET.Vulkan.PrimitiveTopology.TriangleList) => new Silk.NET.Vulkan.PipelineInputAssemblyStateCreateInfo
    {
        SType = Silk.NET.Vulkan.StructureType.PipelineInputAssemblyStateCreateInfo,
        Topology = topologyType,
        PrimitiveRestartEnable = false
    };

    /// <summary>
    /// Sample count follows the renderer's MSAA setting, which Vulkan requires to match the render
    /// pass attachments.
    /// </summary>
    public Silk.NET.Vulkan.PipelineMultisampleStateCreateInfo CreateStandardMultiSampling() => new Silk.NET.Vulkan.PipelineMultisampleStateCreateInfo
    {
        SType = Silk.NET.Vulkan.StructureType.PipelineMultisampleStateCreateInfo,
        SampleShadingEnable = false,
        MinSampleShading = 0.0f,
        RasterizationSamples = Graphics.Vulkan._msaaSamples,
        AlphaToCoverageEnable = false,
        AlphaToOneEnable = false
    };

    /// <summary>
    /// Depth compare Greater lets a fragment pass only where its depth exceeds the stored value;
    /// the section-cap state below uses GreaterOrEqual instead.
    /// </summary>
    public Silk.NET.Vulkan.PipelineDepthStencilStateCreateInfo CreateStandardDepthStencil(bool depthTestEnable = true, bool depthWriteEnable = true) => new Silk.NET.Vulkan.PipelineDepthStencilStateCreateInfo
    {
        SType = Silk.NET.Vulkan.StructureType.PipelineDepthStencilStateCreateInfo,
        DepthTestEnable = depthTestEnable,
        DepthWriteEnable = depthWriteEnable,
        DepthCompareOp = Silk.NET.Vulkan.CompareOp.Greater,
        DepthBoundsTestEnable = false,
        StencilTestEnable = false,
        MinDepthBounds = 0.0f,
        MaxDepthBounds = 1.0f
    };


    /// <summary>
    /// With transparent false, blending is off and all four channels are written as is. With it on,
    /// colour is source times source alpha plus destination times one minus source alpha, so alpha
    /// 0.25 gives a quarter source and three quarters destination; alpha is source alpha plus
    /// destination alpha times one minus source alpha.
    /// </summary>
    protected static Silk.NET.Vulkan.PipelineColorBlendAttachmentState CreateMaterialColorBlendAttachment(bool transparent) => new Silk.NET.Vulkan.PipelineColorBlendAttachmentState
    {
        ColorWriteMask = Silk.NET.Vulkan.ColorComponentFlags.RBit |
                         Silk.NET.Vulkan.ColorComponentFlags.GBit |
                         Silk.NET.Vulkan.ColorComponentFlags.BBit |
                         Silk.NET.Vulkan.ColorComponentFlags.ABit,
        BlendEnable = transparent,
        SrcColorBlendFactor = Silk.NET.Vulkan.BlendFactor.SrcAlpha,
        DstColorBlendFactor = Silk.NET.Vulkan.BlendFactor.OneMinusSrcAlpha,
        ColorBlendOp = Silk.NET.Vulkan.BlendOp.Add,
        SrcAlphaBlendFactor = Silk.NET.Vulkan.BlendFactor.One,
        DstAlphaBlendFactor = Silk.NET.Vulkan.BlendFactor.OneMinusSrcAlpha,
        AlphaBlendOp = Silk.NET.Vulkan.BlendOp.Add
    };

    /// <summary>
    /// Stencil counting for cut solids: front faces increment and back faces decrement the stencil,
    /// wrapping at 8 bits, whether the depth test passes or fails, and the stencil test always
    /// passes. A pixel crossed by two front faces and one back face ends at 1; equal counts restore
    /// the prior value, and one back face alone on 0 wraps to 255.
    /// </summary>
    public Silk.NET.Vulkan.PipelineDepthStencilStateCreateInfo CreateSolidSectionDepthStencil(bool depthWriteEnable = true, bool depthTestEnable = true)
    {
        const uint RefBit = 0x00u;

        var frontStencil = new Silk.NET.Vulkan.StencilOpState
        {
            FailOp = Silk.NET.Vulkan.StencilOp.Keep,
            PassOp = Silk.NET.Vulkan.StencilOp.IncrementAndWrap,
            DepthFailOp = Silk.NET.Vulkan.StencilOp.IncrementAndWrap,
            CompareOp = Silk.NET.Vulkan.CompareOp.Always,
            CompareMask = 0xFF,
            WriteMask = 0xFF,
            Reference = RefBit
        };

        var backStencil = new Silk.NET.Vulkan.StencilOpState
        {
            FailOp = Silk.NET.Vulkan.StencilOp.Keep,
            PassOp = Silk.NET.Vulkan.StencilOp.DecrementAndWrap,
            DepthFailOp = Silk.NET.Vulkan.StencilOp.DecrementAndWrap,
            CompareOp = Silk.NET.Vulkan.CompareOp.Always,
            CompareMask = 0xFF,
            WriteMask = 0xFF,
            Reference = RefBit
        };

        return new Silk.NET.Vulkan.PipelineDepthStencilStateCreateInfo
        {
            SType = Silk.NET.Vulkan.StructureType.PipelineDepthStencilStateCreateInfo,
            DepthTestEnable = depthTestEnable,
            DepthWriteEnable = depthWriteEnable,
            DepthCompareOp = Silk.NET.Vulkan.CompareOp.Greater,
            DepthBoundsTestEnable = false,
            StencilTestEnable = true,
            Front = frontStencil,
            Back = backStencil,
            MinDepthBounds = 0.0f,
            MaxDepthBounds = 1.0f
        };
    }

    /// <summary>
    /// Draws only where the stencil value differs from the reference 0, such as pixels left nonzero
    /// by the solid-section state, and never changes the stencil since the write mask is 0. Depth
    /// uses GreaterOrEqual so a cap at an equal depth still passes.
    /// </summary>
    public Silk.NET.Vulkan.PipelineDepthStencilStateCreateInfo CreateSectionCapDepthStencil()
    {
        const uint RefBit = 0x00u;

        var capStencil = new Silk.NET.Vulkan.StencilOpState
        {
            FailOp = Silk.NET.Vulkan.StencilOp.Keep,
            PassOp = Silk.NET.Vulkan.StencilOp.Keep,
            DepthFailOp = Silk.NET.Vulkan.StencilOp.Keep,
            CompareOp = Silk.NET.Vulkan.CompareOp.NotEqual,
            CompareMask = 0xFF,
            WriteMask = 0x00,
            Reference = RefBit
        };

        return new Silk.NET.Vulkan.PipelineDepthStencilStateCreateInfo
        {
            SType = Silk.NET.Vulkan.StructureType.PipelineDepthStencilStateCreateInfo,
            DepthTestEnable = true,
            DepthWriteEnable = true,
            DepthCompareOp = Silk.NET.Vulkan.CompareOp.GreaterOrEqual,
            DepthBoundsTestEnable = false,
            StencilTestEnable = true,
            Front = capStencil,
            Back = capStencil,
            MinDepthBounds = 0.0f,
            MaxDepthBounds = 1.0f
        };
    }

    /// <summary>
    /// Each call allocates a new unmanaged ANSI copy of the entry-point name main through
    /// Marshal.StringToHGlobalAnsi and stores its pointer in PName.
    /// </summary>
    public unsafe Silk.NET.Vulkan.PipelineShaderStageCreateInfo CreateStandardVertexStage(Silk.NET.Vulkan.ShaderModule vertModule) => new Silk.NET.Vulkan.PipelineShaderStageCreateInfo
    {
        SType = Silk.NET.Vulkan.StructureType.PipelineShaderStageCreateInfo,
        Stage = Silk.NET.Vulkan.ShaderStageFlags.VertexBit,
        Module = vertModule,
        PName = (byte*)Marshal.StringToHGlobalAnsi("main")
    };

    public unsafe Silk.NET.Vulkan.PipelineShaderStageCreateInfo CreateStandardFragmentStage(Silk.NET.Vulkan.ShaderModule fragModule) => new Silk.NET.Vulkan.PipelineShaderStageCreateInfo
    {
        SType = Silk.NET.Vulkan.StructureType.PipelineShaderStageCreateInfo,
        Stage = Silk.NET.Vulkan.ShaderStageFlags.FragmentBit,
        Module = fragModule,
        PName = (byte*)Marshal.StringToHGlobalAnsi("main")
    };

    /// <summary>
    /// Defaults: no culling, filled polygons, clockwise front faces, line width 1. The -1 bias
    /// constant and slope factors only take effect when depthBiasEnable is true.
    /// </summary>
    public Silk.NET.Vulkan.PipelineRasterizationStateCreateInfo CreateStandardRasterizer(
        Silk.NET.Vulkan.CullModeFlags cullMode = Silk.NET.Vulkan.CullModeFlags.None,
        Silk.NET.Vulkan.PolygonMode polygonMode = Silk.NET.Vulkan.PolygonMode.Fill,
        bool depthBiasEnable = false) => new Silk.NET.Vulkan.PipelineRasterizationStateCreateInfo
        {
            SType = Silk.NET.Vulkan.StructureType.PipelineRasterizationStateCreateInfo,
            DepthClampEnable = false,
            RasterizerDiscardEnable = false,
            PolygonMode = polygonMode,
            LineWidth = 1.0f,
            CullMode = cullMode,
            FrontFace = Silk.NET.Vulkan.FrontFace.Clockwise,
            DepthBiasEnable = depthBiasEnable,
            DepthBiasConstantFactor = -1f,
            DepthBiasSlopeFactor = -1f,
            DepthBiasClamp = 0f
        };

    #region Shared Vertex Input Builders

    /// <summary>
    /// Fills caller-owned storage for one binding and three attributes and returns a struct
    /// pointing at it, so that storage must hold at least three elements and stay alive until
    /// pipeline creation. Three 12-byte float3 attributes sit at offsets 0, 12 and 24, while the
    /// stride is the full VertexPNUVId size.
    /// </summary>
    public unsafe Silk.NET.Vulkan.PipelineVertexInputStateCreateInfo CreatePointNormalUVVertexInputCreateInfo(
        Silk.NET.Vulkan.VertexInputAttributeDescription* attributeDescriptions,
        Silk.NET.Vulkan.VertexInputBindingDescription* bindingDescription)
    {
        *bindingDescription = new Silk.NET.Vulkan.VertexInputBindingDescription
        {
            Binding = 0,
            Stride = (uint)sizeof(VertexPNUVId),
            InputRate = Silk.NET.Vulkan.VertexInputRate.Vertex
        };

        attributeDescriptions[0] = new Silk.NET.Vulkan.VertexInputAttributeDescription
        {
            Binding = 0,
            Location = 0,
            Format = Silk.NET.Vulkan.Format.R32G32B32Sfloat,
            Offset = 0
        };

        attributeDescriptions[1] = new Silk.NET.Vulkan.VertexInputAttributeDescription
        {
            Binding = 0,
            Location = 1,
            Format = Silk.NET.Vulkan.Format.R32G32B32Sfloat,
            Offset = 12
        };

        attributeDescriptions[2] = new Silk.NET.Vulkan.VertexInputAttributeDescription
        {
            Binding = 0,
            Location = 2,
            Format = Silk.NET.Vulkan.Format.R32G32B32Sfloat,
            Offset = 24
        };

        return new Silk.NET.Vulkan.PipelineVertexInputStateCreateInfo
        {
            SType = Silk.NET.Vulkan.StructureType.PipelineVertexInputStateCreateInfo,
            VertexBindingDescriptionCount = 1,
            PVertexBindingDescriptions = bindingDescription,
            VertexAttributeDescriptionCount = 3,
            PVertexAttributeDescriptions = attributeDescriptions
        };
    }


    /// <summary>
    /// No bindings or attributes, so no vertex buffer feeds the shader, which matches
    /// DrawInstancedPrimitives issuing CmdDraw with none bound.
    /// </summary>
    public Silk.NET.Vulkan.PipelineVertexInputStateCreateInfo CreateStorageFetchVertexInputCreateInfo() => new Silk.NET.Vulkan.PipelineVertexInputStateCreateInfo
    {
        SType = Silk.NET.Vulkan.StructureType.PipelineVertexInputStateCreateInfo,
        VertexBindingDescriptionCount = 0,
        VertexAttributeDescriptionCount = 0
    };

    /// <summary>
    /// Builds the pipeline for the buffer-free expanded drawing path, with alpha blending and depth
    /// test and write on, for the main render pass, so CreateGraphicsPipeline also creates its
    /// depth-off twin.
    /// </summary>
    protected unsafe Silk.NET.Vulkan.Pipeline CreateExpandedRenderPipeline(
        Silk.NET.Vulkan.ShaderModule vertexModule,
        Silk.NET.Vulkan.ShaderModule fragmentModule,
        Silk.NET.Vulkan.PrimitiveTopology topology)
    {
        var shaderStages = stackalloc Silk.NET.Vulkan.PipelineShaderStageCreateInfo[2];
        shaderStages[0] = CreateStandardVertexStage(vertexModule);
        shaderStages[1] = CreateStandardFragmentStage(fragmentModule);

        var pShaderStages = shaderStages;
        var vertexInputInfo = CreateStorageFetchVertexInputCreateInfo();
        var inputAssembly = CreateStandardInputAssembly(topology);

        // Viewport and scissor are fixed from the swapchain extent at creation time, so after a
        // resize the pipeline has to be rebuilt; DeleteSwapchainResources drops it through
        // DeletePipelineResources.
        var viewport = new Silk.NET.Vulkan.Viewport
        {
            X = 0, Y = 0,
            Width = Graphics.Vulkan._swapchainExtent.Width,
            Height = Graphics.Vulkan._swapchainExtent.Height,
            MinDepth = 0.0f, MaxDepth = 1.0f
        };
        var scissor = new Silk.NET.Vulkan.Rect2D
        {
            Offset = new Silk.NET.Vulkan.Offset2D { X = 0, Y = 0 },
            Extent = Graphics.Vulkan._swapchainExtent
        };

        var viewportState = new Silk.NET.Vulkan.PipelineViewportStateCreateInfo
        {
            SType = Silk.NET.Vulkan.StructureType.PipelineViewportStateCreateInfo,
            ViewportCount = 1, PViewports = &viewport,
            ScissorCount = 1, PScissors = &scissor
        };

        var rasterizer = CreateStandardRasterizer();
        var multisampling = CreateStandardMultiSampling();
        var depthStencil = CreateStandardDepthStencil(true, true);

        var colorBlendAttachment = new Silk.NET.Vulkan.PipelineColorBlendAttachmentState
        {
            ColorWriteMask = Silk.NET.Vulkan.ColorComponentFlags.RBit | Silk.NET.Vulkan.ColorComponentFlags.GBit |
                             Silk.NET.Vulkan.ColorComponentFlags.BBit | Silk.NET.Vulkan.ColorComponentFlags.ABit,
            BlendEnable = true,
            SrcColorBlendFactor = Silk.NET.Vulkan.BlendFactor.SrcAlpha,
            DstColorBlendFactor = Silk.NET.Vulkan.BlendFactor.OneMinusSrcAlpha,
            ColorBlendOp = Silk.NET.Vulkan.BlendOp.Add,
            SrcAlphaBlendFactor = Silk.NET.Vulkan.BlendFactor.One,
            DstAlphaBlendFactor = Silk.NET.Vulkan.BlendFactor.OneMinusSrcAlpha,
            AlphaBlendOp = Silk.NET.Vulkan.BlendOp.Add
        };

        var colorBlending = new Silk.NET.Vulkan.PipelineColorBlendStateCreateInfo
        {
            SType = Silk.NET.Vulkan.StructureType.PipelineColorBlendStateCreateInfo,
            AttachmentCount = 1,
            PAttachments = &colorBlendAttachment
        };

        var pipelineInfo = new Silk.NET.Vulkan.GraphicsPipelineCreateInfo
        {
            SType = Silk.NET.Vulkan.StructureType.GraphicsPipelineCreateInfo,
            StageCount = 2,
            PStages = pShaderStages,
            PVertexInputState = &vertexInputInfo,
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

        var pipeline = new Silk.NET.Vulkan.Pipeline();
        var result = CreateGraphicsPipeline(pipelineInfo, out pipeline);
        VulkanOverlayDiagnostics.PipelineCreated(
            Name,
            result,
            pipeline.Handle,
            pipelineInfo.RenderPass,
            depthStencil,
            viewport);
        // Failure throws instead of returning a zero handle; on a twin failure the scene pipeline
        // has already been destroyed inside CreateGraphicsPipeline.
        if (result != Silk.NET.Vulkan.Result.Success)
            throw new Exception($"Failed to create expanded {Name} graphics pipeline: {result}");

        return pipeline;
    }

    /// <summary>
    /// Same pattern with two float3 attributes at offsets 0 and 12; the caller's storage needs room
    /// for at least two attributes.
    /// </summary>
    public unsafe Silk.NET.Vulkan.PipelineVertexInputStateCreateInfo CreatePointNormalVertexInputCreateInfo(
        Silk.NET.Vulkan.VertexInputAttributeDescription* attributeDescriptions,
        Silk.NET.Vulkan.VertexInputBindingDescription* bindingDescription)
    {
        *bindingDescription = new Silk.NET.Vulkan.VertexInputBindingDescription
        {
            Binding = 0,
            Stride = (uint)sizeof(VertexPNId),
            InputRate = Silk.NET.Vulkan.VertexInputRate.Vertex
        };

        attributeDescriptions[0] = new Silk.NET.Vulkan.VertexInputAttributeDescription
        {
            Binding = 0,
            Location = 0,
            Format = Silk.NET.Vulkan.Format.R32G32B32Sfloat,
            Offset = 0
        };

        attributeDescriptions[1] = new Silk.NET.Vulkan.VertexInputAttributeDescription
        {
            Binding = 0,
            Location = 1,
            Format = Silk.NET.Vulkan.Format.R32G32B32Sfloat,
            Offset = 12
        };

        return new Silk.NET.Vulkan.PipelineVertexInputStateCreateInfo
        {
            SType = Silk.NET.Vulkan.StructureType.PipelineVertexInputStateCreateInfo,
            VertexBindingDescriptionCount = 1,
            PVertexBindingDescriptions = bindingDescription,
            VertexAttributeDescriptionCount = 2,
            PVertexAttributeDescriptions = attributeDescriptions
        };
    }

    /// <summary>
    /// One float3 position at offset 0; the stride is the full VertexPId size.
    /// </summary>
    public unsafe Silk.NET.Vulkan.PipelineVertexInputStateCreateInfo CreatePointVertexInputCreateInfo(
        Silk.NET.Vulkan.VertexInputAttributeDescription* attributeDescriptions,
        Silk.NET.Vulkan.VertexInputBindingDescription* bindingDescription)
    {
        *bindingDescription = new Silk.NET.Vulkan.VertexInputBindingDescription
        {
            Binding = 0,
            Stride = (uint)sizeof(VertexPId),
            InputRate = Silk.NET.Vulkan.VertexInputRate.Vertex
        };

        attributeDescriptions[0] = new Silk.NET.Vulkan.VertexInputAttributeDescription
        {
            Binding = 0, Location = 0, Format = Silk.NET.Vulkan.Format.R32G32B32Sfloat, Offset = 0
        };

        return new Silk.NET.Vulkan.PipelineVertexInputStateCreateInfo
        {
            SType = Silk.NET.Vulkan.StructureType.PipelineVertexInputStateCreateInfo,
            VertexBindingDescriptionCount = 1,
            PVertexBindingDescriptions = bindingDescription,
            VertexAttributeDescriptionCount = 1,
            PVertexAttributeDescriptions = attributeDescriptions
        };
    }

    /// <summary>
    /// One four-float attribute at offset 0, using the Vertex4PId stride.
    /// </summary>
    public unsafe Silk.NET.Vulkan.PipelineVertexInputStateCreateInfo CreatePoint4VertexInputCreateInfo(
        Silk.NET.Vulkan.VertexInputAttributeDescription* attributeDescriptions,
        Silk.NET.Vulkan.VertexInputBindingDescription* bindingDescription)
    {
        *bindingDescription = new Silk.NET.Vulkan.VertexInputBindingDescription
        {
            Binding = 0,
            Stride = (uint)sizeof(Vertex4PId),
            InputRate = Silk.NET.Vulkan.VertexInputRate.Vertex
        };

        attributeDescriptions[0] = new Silk.NET.Vulkan.VertexInputAttributeDescription
        {
            Binding = 0, Location = 0, Format = Silk.NET.Vulkan.Format.R32G32B32A32Sfloat, Offset = 0
        };

        return new Silk.NET.Vulkan.PipelineVertexInputStateCreateInfo
        {
            SType = Silk.NET.Vulkan.StructureType.PipelineVertexInputStateCreateInfo,
            VertexBindingDescriptionCount = 1,
            PVertexBindingDescriptions = bindingDescription,
            VertexAttributeDescriptionCount = 1,
            PVertexAttributeDescriptions = attributeDescriptions
        };
    }
    #endregion

    #region Shader loading

    /// <summary>
    /// Rebuilds a SPIR-V file from its GLSL source when the source or any file it includes is
    /// newer. Any exception is swallowed and the compiler's result is discarded, so a failed build
    /// leaves the existing SPIR-V file in place.
    /// </summary>
    private static void TryCompileShaderIfNeeded(string baseDir, string relativeSpvPath, string fullSpvPath)
    {
        try
        {
            if (!TryGetShaderSourceAndStage(baseDir, relativeSpvPath, fullSpvPath, out var glslPath, out var stage))
                return;

            // A shared include must invalidate every shader that imports it.
            var sourceWriteTime = GetShaderDependencyWriteTime(glslPath, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            // A missing SPIR-V file counts as DateTime.MinValue, so it is older than any source
            // found above and gets compiled.
            var spvWriteTime = File.Exists(fullSpvPath) ? File.GetLastWriteTimeUtc(fullSpvPath) : DateTime.MinValue;
            // A shader/include edit makes the SPIR-V stale - regenerate it next to the build.
            if (spvWriteTime >= sourceWriteTime)
                return;

            if (!TryLocateGlslangValidator(out var glslangPath))
                return;

            string[] defines = GetShaderPreprocessorDefines(relativeSpvPath);
            _ = RunGlslangValidator(glslangPath, glslPath, stage, fullSpvPath, defines);
        }
        catch (Exception)
        {
            // Dev-only convenience path; silently ignore development compiler failures.
        }
    }

    /// <summary>
    /// Returns the newest UTC write time of a file and everything it pulls in through quoted
    /// #include lines, resolved against the including file's folder. The visited set, compared
    /// without case, stops include cycles and repeat visits; missing or already visited files count
    /// as DateTime.MinValue. Example: a.glsl written at time T1 including common.glsl written at a
    /// later T2 yields T2.
    /// </summary>
    private static DateTime GetShaderDependencyWriteTime(string sourcePath, HashSet<string> visited)
    {
        string full = Path.GetFullPath(sourcePath);
        if (!visited.Add(full) || !File.Exists(full))
            return DateTime.MinValue;

        var newest = File.GetLastWriteTimeUtc(full);
        string directory = Path.GetDirectoryName(full) ?? string.Empty;
        foreach (var line in File.ReadLines(full))
        {
            var trimmed = line.TrimStart();
            if (!trimmed.StartsWith("#include", StringComparison.Ordinal))
                continue;

            // Only a name between two double quotes is followed; angle-bracket includes and lines
            // with a single quote are skipped.
            int quoteStart = trimmed.IndexOf('"');
            int quoteEnd = quoteStart >= 0 ? trimmed.IndexOf('"', quoteStart + 1) : -1;
            if (quoteEnd <= quoteStart)
                continue;

            string include = trimmed.Substring(quoteStart + 1, quoteEnd - quoteStart - 1);
            var includeTime = GetShaderDependencyWriteTime(Path.Combine(directory, include), visited);
            if (includeTime > newest)
                newest = includeTime;
        }

        return newest;
    }

    /// <summary>
    /// Maps a SPIR-V name to its GLSL source and shader stage. Example:
    /// shaders/lines.bindless.vert.spv gives stem lines.bindless.vert and stage vert, the .bindless
    /// marker just before the stage is removed to get lines.vert, and then lines.vert.glsl or
    /// lines.vert is looked for in each candidate folder.
    /// </summary>
    private static bool TryGetShaderSourceAndStage(string baseDir, string relativeSpvPath, string fullSpvPath, out string glslPath, out string stage)
    {
        glslPath = string.Empty;
        stage = string.Empty;
        if (!relativeSpvPath.EndsWith(".spv", StringComparison.OrdinalIgnoreCase))
            return false;

        var fileName = Path.GetFileName(relativeSpvPath);
        var stem = fileName[..^4];
        var baseName = stem;

        var ext = stem;
        var dotExtIndex = ext.LastIndexOf('.');
        // A stem without a dot, or ending in one, has no stage suffix and is rejected.
        if (dotExtIndex < 0 || dotExtIndex == ext.Length - 1)
            return false;

        var extension = ext[(dotExtIndex + 1)..].ToLowerInvariant();
        // Stage names are passed unchanged to the compiler's -S option; any other suffix means no
        // source is compiled.
        switch (extension)
        {
            case "vert": case "frag": case "geom":
            case "rgen": case "rint": case "comp":
            case "rmiss": case "rchit": case "rcall": case "rahit":
                stage = extension;
                break;
            default:
                return false;
        }

        const string bindlessArtifactMarker = ".bindless";
        // The marker is removed only when it ends exactly at the stage dot, so a name such as
        // a.bindless.x.vert keeps it.
        int bindlessMarkerIndex = baseName.LastIndexOf(bindlessArtifactMarker, dotExtIndex, StringComparison.OrdinalIgnoreCase);
        if (bindlessMarkerIndex >= 0 && bindlessMarkerIndex + bindlessArtifactMarker.Length == dotExtIndex)
            baseName = baseName.Remove(bindlessMarkerIndex, bindlessArtifactMarker.Length);

        // Folders searched in order: a fixed shader folder five levels above the base directory,
        // the Shaders folder under the base directory, and the folder holding the SPIR-V file;
        // duplicates are dropped without regard to case and the first match wins.
        var glslCandidates = new[]
        {
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "VPGAGraphics_SilkNet\\Shaders")),
            Path.Combine(baseDir, "Shaders"),
            Path.GetDirectoryName(fullSpvPath) ?? baseDir,
        };

        foreach (var candidate in glslCandidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string glslCandidate = Path.Combine(candidate, baseName);
            string glslPath1 = glslCandidate + ".glsl";
            if (File.Exists(glslPath1))
            {
                glslPath = glslPath1;
                return true;
            }
            // Preserve direct external source paths or user overrides naming the GLSL file exactly.
            if (File.Exists(glslCandidate))
            {
                glslPath = glslCandidate;
                return true;
            }
        }

        return false;
    }

    // Only bindless-marked artifacts receive the material-buffer defines. Ordinary overlays remain
    // byte-for-byte compatible with their historical global/pixel-object descriptor layout.
    private static string[] GetShaderPreprocessorDefines(string relativeSpvPath)
    {
        // Example: lines.bindless.vert.spv yields one define, passed to the compiler as
        // -DIW_MATERIAL_BINDLESS, while lines.vert.spv yields none.
        return relativeSpvPath.Contains(".bindless.", StringComparison.OrdinalIgnoreCase)
            ? new[] { $"IW_MATERIAL_BINDLESS" }
            : Array.Empty<string>();
    }

    /// <summary>
    /// Looks first for glslangValidator.exe in the Bin folder named by the VULKAN_SDK environment
    /// variable, then at one fixed install path; if neither exists it returns false with an empty
    /// path.
    /// </summary>
    private static bool TryLocateGlslangValidator(out string compilerPath)
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VULKAN_SDK")))
        {
            var candidate = Path.Combine(Environment.GetEnvironmentVariable("VULKAN_SDK") ?? string.Empty, "Bin", "glslangValidator.exe");
            if (File.Exists(candidate))
            {
                compilerPath = candidate;
                return true;
            }
        }

        var defaultPath = @"C:\\VulkanSDK\\1.3.296.0\\Bin\\glslangValidator.exe";
        if (File.Exists(defaultPath))
        {
            compilerPath = defaultPath;
            return true;
        }

        compilerPath = string.Empty;
        return false;
    }

    /// <summary>
    /// Compiles one GLSL file to Vulkan SPIR-V. For stage frag with the bindless define the
    /// arguments are -V -g -Os --target-env vulkan1.2 -S frag -DIW_MATERIAL_BINDLESS -o output
    /// input. It returns true only when the process exits with 0 and the output file exists; a
    /// failed start or any exception gives false.
    /// </summary>
    private static bool RunGlslangValidator(string compilerPath, string glslPath, string stage, string outputSpvPath, string[]? defines = null)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = compilerPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // -g is reflective metadata/line debug info. Bounds checks remain present.
            psi.ArgumentList.Add("-V");
            psi.ArgumentList.Add("-g");
            psi.ArgumentList.Add("-Os");
            psi.ArgumentList.Add("--target-env");
            psi.ArgumentList.Add("vulkan1.2");
            psi.ArgumentList.Add("-S");
            psi.ArgumentList.Add(stage);
            if (defines != null)
            {
                foreach (var define in defines)
                    psi.ArgumentList.Add("-D" + define);
            }
            psi.ArgumentList.Add("-o");
            psi.ArgumentList.Add(outputSpvPath);
            psi.ArgumentList.Add(glslPath);

            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null)
                return false;

            // Standard error is read asynchronously while standard output is read to the end, so
            // neither redirected pipe can fill up and block the compiler before it exits.
            var errorTask = proc.StandardError.ReadToEndAsync();
            var output = proc.StandardOutput.ReadToEnd();
            var error = errorTask.Result;
            proc.WaitForExit();

            if (proc.ExitCode != 0)
                return false;

            return File.Exists(outputSpvPath);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves relativePath against the application base directory. If the file is missing and
    /// embedded lookup is allowed, the first manifest resource whose name ends with a dot plus the
    /// file name, ignoring case, is returned, so folder parts of the path play no role there.
    /// Otherwise a missing file optionally shows an error through UICallback and then throws
    /// FileNotFoundException.
    /// </summary>
    public static byte[] LoadSpirv(string relativePath, bool showErrorDialog = true, bool allowEmbeddedLookup = false)
    {
        var baseDir = AppContext.BaseDirectory;

        var fullPath = Path.Combine(baseDir, relativePath);
        if (!File.Exists(fullPath))
            fullPath = Path.Combine(baseDir, relativePath);

        if (!File.Exists(fullPath) && allowEmbeddedLookup)
        {
            // A shader missing on disk may be embedded in this assembly under its file name.
            var assembly = typeof(VulkanPipeline).Assembly;
            var resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith("." + Path.GetFileName(relativePath), StringComparison.OrdinalIgnoreCase));
            if (resource != null)
            {
                using var stream = assembly.GetManifestResourceStream(resource);
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        if (!File.Exists(fullPath))
        {
            if (showErrorDialog)
                GlobalCore.UICallback?.DisplayError("Fatal Error Unable to Read Shader Files");
            throw new FileNotFoundException("SPIR-V shader not found: " + fullPath);
        }

        return File.ReadAllBytes(fullPath);
    }
    #endregion

    /// <summary>
    /// Wraps SPIR-V bytes in a Vulkan shader module; CodeSize is in bytes, and Vulkan requires it
    /// to be a multiple of 4. The array is pinned only for the create call, and failure throws with
    /// the Vulkan result.
    /// </summary>
    protected unsafe Silk.NET.Vulkan.ShaderModule CreateShaderModule(byte[] code)
    {
        if (_vk == null)
            throw new InvalidOperationException("Vulkan not initialized");

        VulkanOverlayDiagnostics.ShaderModuleCreating(Name, code);

        fixed (byte* pCode = code)
        {
            var createInfo = new Silk.NET.Vulkan.ShaderModuleCreateInfo
            {
                SType = Silk.NET.Vulkan.StructureType.ShaderModuleCreateInfo,
                CodeSize = (nuint)code.Length,
                PCode = (uint*)pCode
            };

            var result = _vk.CreateShaderModule(_device, in createInfo, null, out var module);
            if (result != Silk.NET.Vulkan.Result.Success)
                throw new Exception($"Failed to create shader module: {result}");

            return module;
        }
    }

    #endregion

    #region Pipeline creation / invalidation

    /// <summary>
    /// Does nothing in the base class; derived pipelines may override it to create their resources.
    /// </summary>
    public virtual void EnsurePipelineResources()
    {
    }

    /// <summary>
    /// By default a swapchain change deletes all pipelines, since viewport and scissor are baked in
    /// at creation as in CreateExpandedRenderPipeline.
    /// </summary>
    public virtual void DeleteSwapchainResources()
    {
        DeletePipelineResources();
    }

    /// <summary>
    /// Twins are destroyed first and the map cleared, so later CreateGraphicsPipeline calls cannot
    /// hit a duplicate key if a handle value is reused; then the scene pipeline is destroyed and
    /// MyPipeline set to null. Calling it again finds nothing left to destroy.
    /// </summary>
    public virtual unsafe void DeletePipelineResources()
    {
        ResourcesAreInitized = false;
        foreach (var overlayPipeline in _overlayPipelines.Values)
        {
            if (overlayPipeline.Handle != 0)
                _vk.DestroyPipeline(_device, overlayPipeline, null);
        }
        _overlayPipelines.Clear();

        if (MyPipeline is { Handle: not 0 } selectedPipeline)
            _vk.DestroyPipeline(_device, selectedPipeline, null);
        MyPipeline = null;
    }


    #endregion

    #region IDisposable Support
    /// <summary>
    /// Runs DeletePipelineResources once; the layer arrays and their meshes are not released here.
    /// </summary>
    public virtual void Dispose()
    {
        if (_disposed)
            return;

        DeletePipelineResources();
        _disposed = true;
    }


    #endregion
}
