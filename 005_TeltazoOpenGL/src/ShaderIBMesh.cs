/*
 * Holds one drawable mesh's index list, per-primitive flags and colors, subsets, transforms and
 * GPU buffers, and turns them into Vulkan resources on demand. Setters and geometry methods only
 * change CPU arrays and raise Modified flags. FlushIndicesAndVerticesVuklan later updates the
 * shared vertex mesh, sizes and uploads the flags, replaces the index buffer and rebuilds
 * primitive records, in that order. PrepareTextureResources must run inside the backend's
 * pre-frame gate and resolves text and material textures per subset. Revision counters let
 * ray-tracing and clipper caches detect real changes, and Dispose unregisters the mesh and frees
 * its vertex mesh once no drawable uses it.
 */
using Teltazo.SolidsSharp.Core;
using SkiaSharp;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace Teltazo.OpenGL;

public partial class ShaderIBMesh : IDisposable
{
    /// <summary>
    /// Last masked hash of ShaderFlags, compared in FlushFlagsArray so that RtPhysicalFlagsRevision
    /// only moves when the masked bits actually differ.
    /// </summary>
    private ulong _rtPhysicalFlagsHash;
    /// <summary>
    /// False until the first hash is stored, which makes the first flush always count as a change
    /// and bump the revision.
    /// </summary>
    private bool _rtPhysicalFlagsHashInitialized;

    public bool IsDisposed { get; private set; }
    internal bool CanRender
    {
        get
        {
            if (IsDisposed)
                return false;

            // VBMesh is read once so all three checks look at the same object even if the property
            // is reassigned meanwhile.
            ShaderVBMesh? vbMesh = VBMesh;
            return vbMesh is not null
                && !vbMesh.IsDisposed
                && vbMesh.Vertices is not null;
        }
    }
    /// <summary>
    /// Vertex mesh that several drawables can reference; Dispose frees it once its Drawables list
    /// becomes empty.
    /// </summary>
    public ShaderVBMesh?                       VBMesh { get; set; }
    public object?                              Owner { get; set; }

    // Determines whether clicking/selecting this mesh should be allowed.
    // Defaults to true so existing meshes keep their current behavior.
    public bool IsSelectable { get; set; } = true;


    /// <summary>
    /// GPU copy of ShaderFlags behind a descriptor; FlushFlagsArray replaces it when flags change
    /// or its descriptor is no longer valid, and Dispose releases it.
    /// </summary>
    public MeshFlagsBufferInfo? VulkanShaderFlagsSSBO { get; set; }
    /// <summary>
    /// Starts true so the first FlushFlagsArray uploads; EnsurePrimitiveFlags raises it again
    /// whenever the flag count is resized.
    /// </summary>
    public bool ShaderFlagsModified { get; set; } = true;

    /// <summary>
    /// Rebuilds one PrimitiveRecord per point or edge and has the pipeline store them in
    /// VulkanPrimitiveRecordsSSBO; triangle meshes and meshes without a vertex mesh get none.
    /// Called at the end of FlushIndicesAndVerticesVuklan with sourceDataChanged true whenever
    /// vertices or indices were uploaded.
    /// </summary>
    private void FlushPrimitiveRecords(bool sourceDataChanged)
    {
        if (VBMesh is null ||
            MeshType != MeshPrimitiveType.MeshVertex && MeshType != MeshPrimitiveType.MeshEdge)
        {
            return;
        }

        // With unchanged source data, unchanged colors and an existing buffer, the previous
        // records are still valid, so nothing is rebuilt.
        if (!sourceDataChanged && !PrimitiveRecordsModified && VulkanPrimitiveRecordsSSBO.HasValue)
        {
            return;
        }

        IwTArray<IwVector3f>? vertices = VBMesh.Vertices;
        if (vertices is null || vertices.Size == 0 || Indices.Size == 0)
        {
            return;
        }

        // Edges read indices in pairs and points one at a time: 6 indices give 3 edge records or 6
        // point records.
        int primitiveCount = MeshType == MeshPrimitiveType.MeshEdge ? Indices.Size / 2 : Indices.Size;
        if (MeshType == MeshPrimitiveType.MeshEdge && (Indices.Size & 1) != 0)
        {
            throw new InvalidOperationException("MeshEdge indices must be paired before primitive expansion.");
        }

        PrimitiveRecord[] scratch = new PrimitiveRecord[primitiveCount];
        IwTArray<float>?  auxiliary = VBMesh.AuxData1f;
        // Diameter precedence: a positive per-vertex AuxData1f value wins; otherwise edges use
        // twice CylinderRadius times CylinderScaleFactor (radius 0.5 with factor 2 gives 2);
        // anything else gets 0. Indices outside AuxData1f fall through to the later rules.
        float DiameterAt(int vertexIndex)
        {
            // Native PrimitiveRecord sizes are physical diameters.
            if (auxiliary is not null && vertexIndex >= 0 && vertexIndex < auxiliary.Size &&
                auxiliary[vertexIndex] > 0f)
            {
                return auxiliary[vertexIndex];
            }

            if (MeshType == MeshPrimitiveType.MeshEdge)
            {
                float radius = (float)(VBMesh.Lines.CylinderRadius * VBMesh.Lines.CylinderScaleFactor);
                if (radius > 0f)
                {
                    return radius * 2f;
                }
            }

            // Primitives without an explicit diameter are drawn at a screen-constant size.
            return 0f;
        }

        for (int p = 0; p < primitiveCount; ++p)
        {
            int index0 = MeshType == MeshPrimitiveType.MeshEdge ? Indices[p * 2] : Indices[p];
            // A point record repeats its single vertex as both ends, giving a zero-length segment.
            int index1 = MeshType == MeshPrimitiveType.MeshEdge ? Indices[p * 2 + 1] : index0;
            // Every index is checked against the vertex count before use, so one bad index stops
            // the whole rebuild with an exception before any buffer is touched.
            if (index0 < 0 || index0 >= vertices.Size || index1 < 0 || index1 >= vertices.Size)
            {
                throw new InvalidOperationException("Primitive expansion encountered an out-of-range vertex index.");
            }

            scratch[p] = new PrimitiveRecord(
                vertices[index0],
                vertices[index1],
                DiameterAt(index0),
                DiameterAt(index1),
                (uint)p);
            // Native line color is packed into reserved0.
            scratch[p].Reserved0 = GetPrimitiveColor(p);
        }

        // The old buffer info is passed in so the pipeline can reuse or replace it; the Modified
        // flag is cleared only after this returns, so a thrown exception leaves the rebuild
        // pending.
        VulkanPrimitiveRecordsSSBO = VulkanPipelineMaster.EnsurePrimitiveRecordBufferInfo(
            VulkanPrimitiveRecordsSSBO, scratch);
        PrimitiveRecordsModified = false;
    }
    public PrimitiveRecordBufferInfo? VulkanPrimitiveRecordsSSBO { get; set; }
    /// <summary>
    /// Starts true and is raised by SetPrimitiveColorCount and SetPrimitiveColor;
    /// FlushPrimitiveRecords clears it after a rebuild.
    /// </summary>
    public bool PrimitiveRecordsModified { get; set; } = true;
    /// <summary>
    /// Packed colors indexed like primitives; GetPrimitiveColor gives 0 for any index outside this
    /// array.
    /// </summary>
    private uint[] primitiveColors = Array.Empty<uint>();
    public IwTArray<uint> ShaderFlags { get; set; } = new();
    /// <summary>
    /// Incremented by FlushFlagsArray only when the masked flag hash changes, so consumers can skip
    /// work when just unmasked bits or the descriptor binding changed.
    /// </summary>
    internal ulong RtPhysicalFlagsRevision { get; private set; }

    /// <summary>
    /// Resizes ShaderFlags to one slot per primitive, derived from the index count and the mesh
    /// type's stride: 9 triangle indices give 3 slots, while 10 throw. Unknown mesh types and empty
    /// index lists leave the flags alone. Resizing raises ShaderFlagsModified so the next
    /// FlushFlagsArray uploads.
    /// </summary>
    private void EnsurePrimitiveFlags()
    {
        int stride = MeshType switch
        {
            MeshPrimitiveType.MeshVertex => 1,   // Flag1f
            MeshPrimitiveType.MeshEdge => 2,     // IndexPair
            MeshPrimitiveType.MeshTriangle => 3, // Face
            _ => 0
        };

        if (stride == 0 || Indices.Size == 0)
            return;

        if (Indices.Size % stride != 0)
            throw new InvalidOperationException(
                $"{MeshType} indices must be divisible by {stride} before drawing.");

        int needed = Indices.Size / stride;

        // Keep the slot-indexed flag array the same size as primitives.
        if (ShaderFlags.Size != needed)
        {
            ShaderFlags.SetSizeExact(needed);
            ShaderFlagsModified = true;
        }
    }
    public uint GetPrimitiveColor(int index)
    {
        if (index < 0 || index >= primitiveColors.Length)
            return 0;

        return primitiveColors[index];
    }

    /// <summary>
    /// Reallocating discards all existing colors, leaving every primitive at 0; asking for the
    /// current count returns early and keeps them.
    /// </summary>
    public void SetPrimitiveColorCount(int count)
    {
        if (primitiveColors.Length == count)
            return;

        primitiveColors = (count == 0) ? Array.Empty<uint>() : new uint[count];
        PrimitiveRecordsModified = true;
    }

    /// <summary>
    /// The index is not range-checked here, so the count must be set first with
    /// SetPrimitiveColorCount. Writing the same color leaves PrimitiveRecordsModified untouched.
    /// </summary>
    public void SetPrimitiveColor(int index, uint color)
    {
        if (primitiveColors[index] == color)
            return;

        primitiveColors[index] = color;
        PrimitiveRecordsModified = true;
    }

    /// <summary>
    /// The element count is mixed in first and then each flag after masking, so bits outside the
    /// mask never affect the result.
    /// </summary>
    private ulong ComputeRtPhysicalFlagsHash()
    {
        // Payload-sensitive FNV-1a hash over the masked flag bits.
        const uint payloadMask = 4177921u;

        unchecked
        {
            ulong hash = 14695981039346656037UL;
            hash = (hash ^ (uint)ShaderFlags.Size) * 1099511628211UL;
            for (int idx = 0; idx < ShaderFlags.Size; idx++)
            {
                hash = (hash ^ (ShaderFlags[idx] & payloadMask)) * 1099511628211UL;
            }

            return hash;
        }
    }

    /// <summary>
    /// Uploads ShaderFlags when they changed or when the GPU binding is missing or its descriptor
    /// was invalidated, then updates RtPhysicalFlagsRevision from the masked hash. An empty flag
    /// array returns early and leaves any existing binding in place.
    /// </summary>
    public void FlushFlagsArray()
    {
        uint flagsCount = (uint)ShaderFlags.Size;
        if (flagsCount <= 0)
            return;

        // Captured before ShaderFlagsModified is cleared below; a re-upload caused only by an
        // invalid descriptor therefore does not rehash.
        bool flagsChanged = ShaderFlagsModified || !_rtPhysicalFlagsHashInitialized;

        // A stale Modified flag after disposal/recreation must not skip descriptor allocation.
        // Revalidate existing bindings and upload ShaderFlags exactly once when required.
        if (ShaderFlagsModified ||
            !VulkanShaderFlagsSSBO.HasValue ||
            !VulkanPipelineMaster.IsMeshFlagsDescriptorValid(VulkanShaderFlagsSSBO.Value))
        {
            // DataArray is handed over together with flagsCount, so the storage is first resized
            // to exactly Size when capacity and size differ.
            if (ShaderFlags.Size != ShaderFlags.DataSize)
            {
                ShaderFlags.SetSizeExact(ShaderFlags.Size);
            }

            uint[] flags = ShaderFlags.DataArray;
            MeshFlagsBufferInfo? existingBinding = VulkanShaderFlagsSSBO;
            // The property is cleared while the existing binding is kept in a local and passed on;
            // if the ensure call throws, the property stays null and the next flush retries the
            // upload.
            VulkanShaderFlagsSSBO = null;
            VulkanShaderFlagsSSBO = VulkanPipelineMaster.EnsureMeshFlagsBufferInfo(
                existingBinding,
                flagsCount,
                flags);

            if (flagsChanged)
            {
                ulong newHash = ComputeRtPhysicalFlagsHash();
                // Equal hashes leave the revision unchanged, for instance when flags were marked
                // modified but every masked bit is the same.
                if (!_rtPhysicalFlagsHashInitialized || newHash != _rtPhysicalFlagsHash)
                {
                    _rtPhysicalFlagsHash = newHash;
                    _rtPhysicalFlagsHashInitialized = true;
                    RtPhysicalFlagsRevision++;
                }
            }

            // Keep existing per-mesh flag semantics
            ShaderFlagsModified = false;
        }
    }
    public BufferInfo? VulkanIBO { get; set; }

    // Bumped only when the staged triangle index prefix changes.
    internal ulong RtIndexUploadRevision { get; private set; }

    // Combined index and vertex revision for CPU clipper fallback caches.
    public ulong ClipperGeometryRevision =>
        unchecked(RtIndexUploadRevision +
                  (IndicesModified ? 1UL : 0UL) +
                  (VBMesh is null
                      ? 0UL
                      : (VBMesh.RtVertexUploadRevision +
                         (VBMesh.VerticesHaveChanged ? 1UL : 0UL)) * 65537UL));
    /// <summary>
    /// -1 means nothing uploaded yet; no real index count equals it, so the first flush sees a
    /// count change.
    /// </summary>
    public int UploadedIndexCount { get; private set; } = -1;
    public VolumeClipperField[] VolumeClippers { get; set; } = Array.Empty<VolumeClipperField>();
    /// <summary>
    /// Separate edge mesh built from this mesh's triangles by CreateWireframeOverlay; it is
    /// disposed together with this mesh.
    /// </summary>
    public ShaderIBMesh WireframeOverlay { get; set; }
    public VulkanTextureInfo TextTexture { get; set; }
    public SKBitmap TextTextureBitmap { get; set; }
    /// <summary>
    /// Starts true so the first FlushTextTexture looks at TextTextureBitmap; cleared only after a
    /// texture is built or when there is no usable bitmap.
    /// </summary>
    public bool TextTextureModified { get; set; } = true;
    public bool UsingModelView { get; set; } = false;
    /// <summary>
    /// Sixteen floats; both setters below reject any other length and switch on UsingModelView.
    /// </summary>
    public float[] ObjectToWorldTransform { get; set; }
    /// <summary>
    /// Flat index list whose grouping depends on MeshType: one index per point, two per edge, three
    /// per triangle.
    /// </summary>
    public IwTArray<int> Indices { get; set; } = new();
    public bool IndicesModified { get; set; } = true;
    /// <summary>
    /// Each subset draws the range from StartIndex up to EndIndex of Indices with its own effect
    /// and material; the type-based constructor creates subset 0, which SetIndices relies on.
    /// </summary>
    public IwTArray<ShaderIBSubset> Subsets { get; set; } = new();
    public IwTArray<ShaderIBSubset> InstanceSubsets { get; set; } = new();
    public IwTArray<float[]> InstanceMatrices { get; set; } = new();

    /// <summary>
    /// Fixed at construction; it chooses the index stride, the flag count and whether primitive
    /// records are built.
    /// </summary>
    public MeshPrimitiveType MeshType { get; }

    // render state
    public bool NoZBuffer { get; set; } = false;
    public bool DrawWireOverlay { get; set; } = false;
    public bool ShowVertexNormals { get; set; } = false;
    public bool DrawAsGizmo { get; set; } = false;
    public bool DrawOverReferenceGeom { get; set; }

    // Small screen-space depth bias used by overlay 'XRay' geometry.
    // Positive values move the fragment toward the camera without moving the geometry.
    public float ZPushForward { get; set; } = 0.0f;

    // style
    public float LineWidth { get; set; } = 2.0f;
    public double TransparencyAlpha { get; set; } = 0.0;

    // Fractional source/effect opacity in [0, 1].
    public float ObjectOpacity { get; private set; } = 1.0f;

    /// <summary>
    /// Non-finite input becomes 1 and finite input is clamped: NaN gives 1, 1.5 gives 1, and 0.3
    /// stays 0.3 and marks the mesh translucent.
    /// </summary>
    public void SetObjectOpacity(float opacity)
    {
        ObjectOpacity = float.IsFinite(opacity)
            ? Math.Clamp(opacity, 0f, 1f)
            : 1f;

        // This compatibility flag only marks the mesh as translucent; the
        // numeric source of truth for fractional alpha is ObjectOpacity.
        TransparencyAlpha = ObjectOpacity < 1f ? 0.5 : 0.0;
    }

    /// <summary>
    /// Takes the transform, mesh type, flags, indices, draw settings and subsets from original, but
    /// not its vertex mesh, colors, instances, overlay or GPU buffers, so VBMesh must be assigned
    /// before the copy can render.
    /// </summary>
    public ShaderIBMesh(object owner, ShaderIBMesh original)
    {
        // This path adds to ActiveMeshes under the same lock that the other constructor and
        // Dispose take.
        lock (VulkanPipelineMaster.ActiveMeshes)
        {
            VulkanPipelineMaster.ActiveMeshes.Add(this);
        }
        Owner = owner;

        // A fresh array is filled so later transform changes on either mesh do not affect the
        // other.
        ObjectToWorldTransform = new float[16];
        for (int i = 0; i < 16; ++i)
            ObjectToWorldTransform[i] = original.ObjectToWorldTransform[i];

        MeshType = original.MeshType;
        UsingModelView = original.UsingModelView;

        ShaderFlags.ReSet();
        ShaderFlags.Append(original.ShaderFlags);

        Indices.ReSet();
        Indices.Append(original.Indices);
        IndicesModified = true;

        LineWidth = original.LineWidth;
        NoZBuffer = original.NoZBuffer;
        DrawWireOverlay = original.DrawWireOverlay;
        ShowVertexNormals = original.ShowVertexNormals;
        DrawAsGizmo = original.DrawAsGizmo;
        DrawOverReferenceGeom = original.DrawOverReferenceGeom;
        TransparencyAlpha = original.TransparencyAlpha;
        ObjectOpacity = original.ObjectOpacity;
        IsSelectable = original.IsSelectable;

        Subsets.ReSet();
        foreach (ShaderIBSubset oss in original.Subsets)
        {
            // Each subset is cloned with this mesh as its parent instead of being shared with the
            // original.
            ShaderIBSubset newSubset = new ShaderIBSubset(this, oss);
            Subsets.Add(newSubset);
        }

        // Flags and indices are marked modified so the first flush uploads the copied data into
        // new buffers.
        ShaderFlagsModified = true;
    }

    /// <summary>
    /// Registers the mesh in the pipeline's active list under its lock, starts with an identity
    /// transform and creates subset 0 with default settings.
    /// </summary>
    public ShaderIBMesh(object owner, MeshPrimitiveType meshType)
    {
        lock (VulkanPipelineMaster.ActiveMeshes)
        {
            VulkanPipelineMaster.ActiveMeshes.Add(this);
        }
        Owner = owner;
        MeshType = meshType;

        ObjectToWorldTransform = new[]
        {
            1f, 0f, 0f, 0f,
            0f, 1f, 0f, 0f,
            0f, 0f, 1f, 0f,
            0f, 0f, 0f, 1f
        };

        // SetIndices writes subset 0's range without checking, so it has to exist from the start.
        ShaderIBSubset ss = new ShaderIBSubset(this);
        Subsets.Add(ss);
    }

    /// <summary>
    /// IsDisposed is set first, so a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;

        lock (VulkanPipelineMaster.ActiveMeshes)
        {
            VulkanPipelineMaster.ActiveMeshes.Remove(this);
        }

        // Deregister from vertex buffer and trigger cascading disposal if last
        ShaderVBMesh? vbMesh = VBMesh;
        // Cleared before deregistering, so CanRender reports false and any later flush returns at
        // once.
        VBMesh = null;
        if (vbMesh is not null)
            vbMesh.Drawables.RemoveElement(this);

        // The overlay was created through AddDrawableInstance on a vertex mesh; disposing it
        // before the Drawables count check lets its own Dispose deregister it first.
        WireframeOverlay?.Dispose();
        WireframeOverlay = null!;

        // If no other drawables share this vertex buffer, dispose it too
        if (vbMesh is not null && !vbMesh.IsDisposed && vbMesh.Drawables.Size == 0)
            vbMesh.Dispose();

        Indices.Dispose();
        ShaderFlags.Dispose();
        primitiveColors = Array.Empty<uint>();
        InstanceMatrices?.Dispose();
        Subsets?.Dispose();
        InstanceSubsets?.Dispose();
        VulkanIBO?.Dispose();
        VulkanIBO = null;
        UploadedIndexCount = -1;

        TextTexture?.Dispose();
        TextTexture = null!;
        TextTextureBitmap?.Dispose();
        TextTextureBitmap = null!;

        VulkanShaderFlagsSSBO?.Dispose();
        VulkanShaderFlagsSSBO = null;
        VulkanPrimitiveRecordsSSBO?.Dispose();
        VulkanPrimitiveRecordsSSBO = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Uploads a changed text bitmap as TextTexture, with a set-3 descriptor set whose binding 0
    /// samples it (the other material bindings take the dummy texture).
    /// </summary>
    private unsafe void FlushTextTexture()
    {
        // The old texture is dropped whenever the flag is set, even when no new one can be built.
        if (!TextTextureModified)
            return;

        TextTexture?.Dispose();
        TextTexture = null!;
        // A missing or zero-sized bitmap clears the flag, so nothing is retried until the flag is
        // raised again.
        if (TextTextureBitmap is not { Width: > 0, Height: > 0 } bitmap)
        {
            TextTextureModified = false;
            return;
        }

        VulkanBackend backend = Graphics.Vulkan;
        VulkanPipelineMaster.EnsureSharedSamplers();
        VulkanPipelineMaster.EnsureDummySampledTexture();
        // If samplers, the dummy texture or a descriptor set are unavailable, the method returns
        // with TextTextureModified still true, so the next call tries again.
        if (VulkanPipelineMaster.SharedPerPipelineTextSampler is not Silk.NET.Vulkan.Sampler textSampler ||
            VulkanPipelineMaster.SharedPerPipelineHdriSampler is not Silk.NET.Vulkan.Sampler dummySampler ||
            VulkanPipelineMaster.DummySampledTexture is not { IsSampledReady: true } dummy ||
            !VulkanPipelineMaster.TryAllocateTextureDescriptorSet(out var set, out var pool))
            return;

        VulkanTextureInfo texture = backend.CreateImageFromBitmap(bitmap);
        texture.DescriptorSet = set;
        texture.DescriptorPool = pool;
        Silk.NET.Vulkan.DescriptorImageInfo* images = stackalloc Silk.NET.Vulkan.DescriptorImageInfo[]
        {
            new() { Sampler = textSampler, ImageView = texture.View, ImageLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal },
            new() { Sampler = dummySampler, ImageView = dummy.View, ImageLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal }
        };
        // Binding 0 gets the text image with the text sampler, and bindings 1 to 13 all point at
        // the dummy image with the HDRI sampler, so every binding in the set is written.
        const int TextureBindingCount = 14;
        Silk.NET.Vulkan.WriteDescriptorSet* writes = stackalloc Silk.NET.Vulkan.WriteDescriptorSet[TextureBindingCount];
        for (uint i = 0; i < TextureBindingCount; i++)
        {
            writes[i] = new Silk.NET.Vulkan.WriteDescriptorSet
            {
                SType = Silk.NET.Vulkan.StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = i,
                DescriptorCount = 1,
                DescriptorType = Silk.NET.Vulkan.DescriptorType.CombinedImageSampler,
                PImageInfo = i == 0 ? &images[0] : &images[1]
            };
        }
        // The new texture is stored and the flag cleared only after the descriptor update call.
        backend._vk.UpdateDescriptorSets(backend._device, TextureBindingCount, writes, 0, null);
        TextTexture = texture;
        TextTextureModified = false;
    }

    /// <summary>
    /// Builds the text texture, then resolves a texture descriptor and a material buffer reference
    /// for each subset. Hidden subsets, subsets without a drawing layer and empty ranges get
    /// reference 0.
    /// </summary>
    public void PrepareTextureResources()
    {
        VulkanBackend? backend = Graphics.Vulkan;
        if (backend is null)
            return;

        // Descriptor and material preparation is only allowed inside the pre-frame resource gate.
        if (!backend.IsFramePreparationSynchronized)
            throw new InvalidOperationException("Mesh texture preparation requires the pre-frame resource gate.");

        FlushTextTexture();

        foreach (ShaderIBSubset subset in Subsets)
        {
            if (!subset.Visible || subset.LayerIndexForDrawing < 0 || subset.EndIndex <= subset.StartIndex)
            {
                subset.MaterialBufferReference = 0u;
                continue;
            }

            // Only these four effects read the material buffer; Cavity uses textures but no
            // material buffer, and every other effect uses neither.
            bool usesMaterialBuffer = subset.Effect == BuiltInVulkanEffects.OrenNayerMaterials
                || subset.Effect == BuiltInVulkanEffects.OrenNayerMaterialsTransparent
                || subset.Effect == BuiltInVulkanEffects.HDRI
                || subset.Effect == BuiltInVulkanEffects.Phong;
            bool isCavity = subset.Effect == BuiltInVulkanEffects.Cavity;
            bool usesTextures = usesMaterialBuffer || isCavity;

            IwMaterialDefinition? definition = subset.MaterialInstance?.BaseMaterial?.MaterialDef;
            // Cavity only needs a diffuse texture; other effects accept any texture when the
            // global bindless table is available, and otherwise only textures that
            // HasSupportedTexture accepts.
            bool hasTexture = usesTextures && definition is not null &&
                (isCavity
                    ? definition.DiffuseTexture is not null
                    : VulkanGlobalMaterialTextures.IsAvailable
                        ? VulkanMaterialTextureDescriptor.HasAnyTexture(definition)
                        : VulkanMaterialTextureDescriptor.HasSupportedTexture(definition));

            if (usesTextures)
            {
                if (hasTexture)
                {
                    VulkanMaterialTextureDescriptor.GetOrCreate(subset.MaterialInstance, isCavity, usesMaterialBuffer, isCavity);
                }
                else if (subset.MaterialInstance is not null &&
                         (definition is null || !VulkanMaterialTextureDescriptor.HasAnyTexture(definition)))
                {
                    VulkanMaterialTextureDescriptor.Remove(subset.MaterialInstance);
                }
            }

            VulkanMaterialTextureDescriptor? descriptor = usesTextures && hasTexture
                ? VulkanMaterialTextureDescriptor.GetCached(subset.MaterialInstance)
                : null;

            // Bindless mode applies only to material-buffer effects; Cavity always checks the
            // non-bindless IsValid.
            bool bindless = usesMaterialBuffer && VulkanGlobalMaterialTextures.IsAvailable;
            bool descriptorValid = bindless
                ? descriptor?.IsBindlessValid ?? false
                : descriptor?.IsValid ?? false;

            // A missing or invalid descriptor yields mask 0, no bindless indices and identity 0,
            // so the material reference is built as untextured.
            uint textureMask = descriptorValid ? descriptor!.AvailableTextureMask : 0u;
            uint[]? bindlessIndices = bindless && descriptorValid ? descriptor!.BindlessTextureIndices : null;
            ulong bindingIdentity = bindless && descriptorValid ? descriptor!.BindlessBindingIdentity : 0UL;

            subset.MaterialBufferReference = usesMaterialBuffer
                ? VulkanMaterialsBuffer.GetOrCreateMaterialReference(definition, textureMask, bindlessIndices, bindingIdentity)
                : 0u;
        }
    }

    public void FlushTexture()
    {
    }

    public unsafe void FlushIndicesAndVerticesVuklan()
    {
        // Disposed meshes and meshes without a live vertex mesh holding vertices return
        // immediately.
        if (!CanRender)
            return;

        // Capture before VBMesh uploaders clear their own Modified flag.
        bool sourceDataChanged = VBMesh?.VerticesHaveChanged ?? false;

        // Vulkan index buffer capacity belongs to the IBO, not IwTArray slot size.
        // Physical Indices.Size changes after slot replacement also force an upload.
        int currentIndexCount = Indices.Size;
        // A missing buffer or a different index count forces an upload even when IndicesModified
        // is false.
        bool indexBufferCountChanged = VulkanIBO is null || UploadedIndexCount != currentIndexCount;
        bool indexPayloadModified = IndicesModified;

        bool needsUpload = IndicesModified || indexBufferCountChanged;

        // VB uploaders own their Modified flags. The first Subset stamps only the
        // effect pipeline family; parameter-only material churn must not rewrite
        // the whole vertex buffer.
        if (Subsets.Size > 0)
            VBMesh?.UpdateVertexBufferIfNeededVulkan(Subsets[0].Effect);
        else
            VBMesh?.UpdateVertexBufferIfNeededVulkan(BuiltInVulkanEffects.OrenNayer);

        EnsurePrimitiveFlags();          // must come after indices and stride are known
        FlushFlagsArray();          // uses freshly sized ShaderFlags

        // Empty index lists stop here, after the vertex and flag steps, so they get no index
        // buffer and no primitive records.
        if (Indices.Size <= 0)
            return;

        if (needsUpload)
        {
            // The copy gives the upload a plain array of exactly Indices.Size entries.
            int[] indices = Indices.CreateArrayCopy();
            fixed (int* pinnedData = indices)
            {
                if (VulkanIBO is not null)
                {
                    // The old buffer goes to DeferDeleteBuffer rather than being disposed
                    // directly, and a new buffer sized for the current count replaces it.
                    Graphics.Vulkan.DeferDeleteBuffer(VulkanIBO);
                    VulkanIBO = null;
                }
                VulkanIBO = Graphics.Vulkan.CreateIndexBuffer(indices, indices.Length * sizeof(int));
                if (indexPayloadModified || indexBufferCountChanged)
                    RtIndexUploadRevision++;
            }
            // Recording the uploaded count lets the next call detect a size change without relying
            // on IndicesModified.
            UploadedIndexCount = indices.Length;
            IndicesModified = false;
        }

        // Records are rebuilt when vertices, index contents or the index count changed; otherwise
        // FlushPrimitiveRecords still rebuilds when colors changed or no record buffer exists.
        FlushPrimitiveRecords(sourceDataChanged || indexPayloadModified || indexBufferCountChanged);
    }

    // ----------------------------------------------------------
    // geometry / material operations
    // ----------------------------------------------------------

    public void CopyVerticesIntoFrom(ShaderIBMesh fromMesh, bool flushBuffer)
    {
        // Does nothing when either mesh lacks a vertex mesh; the source mesh's primitive type is
        // passed along with its vertex mesh.
        if (VBMesh is null || fromMesh.VBMesh is null) return;
        VBMesh.CopyVerticesIntoFrom(fromMesh.VBMesh, fromMesh.MeshType, flushBuffer);
    }

    /// <summary>
    /// Applies one pixel size to every existing subset; subsets added later keep their own value.
    /// </summary>
    public void SetScreenSizeInPixels(double pixelWidth)
    {
        foreach (ShaderIBSubset ss in Subsets)
            ss.ScreenSizeInPixels = (float)pixelWidth;
    }

    public void SetCylinderScaleFactor(double scale)
    {
        VBMesh?.SetCylinderScaleFactor(scale);
    }

    /// <summary>
    /// Only point meshes respond; the subset is created if missing and its OverrideColor flag is
    /// set.
    /// </summary>
    public void OverrideColor(int subset, bool shouldOverride)
    {
        if (MeshType != MeshPrimitiveType.MeshVertex)
            return;

        EnsureSubset(subset);

        if (shouldOverride)
            SetMaterial(subset, BuiltInVulkanEffects.FlatPoint);
        else
            SetMaterial(subset, BuiltInVulkanEffects.FlatPoint);

        Subsets[subset].OverrideColor = shouldOverride;
    }

    /// <summary>
    /// Grows Subsets up to the given index if needed, then sets that subset's pixel size.
    /// </summary>
    public void SetEdgeWidth(int attribute, float width)
    {
        EnsureSubset(attribute);
        Subsets[attribute].ScreenSizeInPixels = width;
    }

    /// <summary>
    /// Values are narrowed to float; a transform array of another length is replaced by a new
    /// 16-element one, and UsingModelView is switched on.
    /// </summary>
    public void SetObjectToWorldTransformDouble(double[] matrix16)
    {
        if (matrix16 == null || matrix16.Length != 16)
            throw new ArgumentException("ObjectToWorldTransform expects a 4x4 (16) float array.", nameof(matrix16));

        if (ObjectToWorldTransform.Length != 16)
            ObjectToWorldTransform = new float[16];

        for (int i = 0; i < 16; i++)
            ObjectToWorldTransform[i] = (float)matrix16[i];

        UsingModelView = true;
    }

    /// <summary>
    /// When the transform already has 16 entries the floats are copied into that same array, so
    /// holders of the array see the new values.
    /// </summary>
    public void SetObjectToWorldTransformFrom(float[] matrix16)
    {
        if (matrix16 == null || matrix16.Length != 16)
            throw new ArgumentException("ObjectToWorldTransform expects a 4x4 (16) float array.", nameof(matrix16));

        if (ObjectToWorldTransform.Length != 16)
            ObjectToWorldTransform = new float[16];

        Array.Copy(matrix16, ObjectToWorldTransform, 16);
        UsingModelView = true;
    }
    public void ClearInstanceMatrices()
    {
        InstanceMatrices.ReSet();
    }

    /// <summary>
    /// Each call stores a new float copy, so the caller's array is not kept.
    /// </summary>
    public void AddInstanceMatrixDouble(double[] symmetryMatrix16)
    {
        if (symmetryMatrix16 == null || symmetryMatrix16.Length != 16)
            throw new ArgumentException("Instance matrix must have 16 elements.", nameof(symmetryMatrix16));

        float[] m = new float[16];
        for (int i = 0; i < 16; i++)
            m[i] = (float)symmetryMatrix16[i];

        InstanceMatrices.Add(m);
    }

    /// <summary>
    /// Subsets up to the index are created first. Subset 0 always gets alpha 1, and any later
    /// subset takes subset 0's current alpha: with subset 0 at alpha 0.4, setting subset 2 gives
    /// its front and back colors alpha 0.4.
    /// </summary>
    public void SetMaterial(int subset, IwVector3f color, IwVector3f colorBack, int textureId)
    {
        while (subset >= Subsets.Size)
            AddShaderSubset();

        if (subset < Subsets.Size)
        {
            ShaderIBSubset ss = Subsets[subset];

            float alpha = 1.0f;
            if (subset > 0)
                alpha = Subsets[0].Color.A;

            ss.Color = new ColorVector4f(color, alpha);
            ss.ColorBack = new ColorVector4f(colorBack, alpha);
            ss.TextureID = textureId;
        }
    }

    public void SetMaterial(int subset, BuiltInVulkanEffects effect)
    {
        while (subset >= Subsets.Size)
            AddShaderSubset();

        if (subset < Subsets.Size)
            Subsets[subset].SetEffect(effect);
    }

    /// <summary>
    /// Changes only subsets that share subset 0's current effect: effects A, B, A become E, B, E.
    /// The target is read before the loop, so updating subset 0 does not change which others match.
    /// </summary>
    public void SetAllToMaterial(BuiltInVulkanEffects effect)
    {
        if (Subsets.Size == 0)
            return;

        BuiltInVulkanEffects target = Subsets[0].Effect;

        for (int i = 0; i < Subsets.Size; i++)
        {
            if (Subsets[i].Effect == target)
                Subsets[i].SetEffect(effect);
        }
    }

    /// <summary>
    /// The new subset takes the effect last used by the matching primitive shader class; other mesh
    /// types add nothing.
    /// </summary>
    public void AddShaderSubset()
    {
        if (MeshType == MeshPrimitiveType.MeshVertex)
        {
            Subsets.Add(new ShaderIBSubset(this, ShaderPoints.LastEffectUsed));
        }
        else if (MeshType == MeshPrimitiveType.MeshEdge)
        {
            Subsets.Add(new ShaderIBSubset(this, ShaderLines.LastEffectUsed));
        }
        else if (MeshType == MeshPrimitiveType.MeshTriangle)
        {
            Subsets.Add(new ShaderIBSubset(this, ShaderTriangles.LastEffectUsed));
        }
    }

    /// <summary>
    /// Moves each subset from startingSubset on to start where the previous one ends while keeping
    /// its length: a previous end of 10 and a range of 4 to 7 give 10 to 13. startingSubset must be
    /// at least 1 because subset i-1 is read.
    /// </summary>
    public void ShiftSubsetRanges(int startingSubset)
    {
        for (int i = startingSubset; i < Subsets.Size; i++)
        {
            ShaderIBSubset current = Subsets[i];
            ShaderIBSubset prev = Subsets[i - 1];
            int extent = current.EndIndex - current.StartIndex;
            current.StartIndex = prev.EndIndex;
            current.EndIndex = current.StartIndex + extent;
        }
    }

    /// <summary>
    /// Fills copy with clones of every subset parented to this mesh, or leaves it empty when there
    /// are no indices.
    /// </summary>
    public void GetSubsetCopy(IwTArray<ShaderIBSubset> copy)
    {
        if (copy == null) throw new ArgumentNullException(nameof(copy));
        copy.ReSet();

        if (Indices.Size > 0)
        {
            for (int i = 0; i < Subsets.Size; ++i)
                copy.Add(new ShaderIBSubset(this, Subsets[i]));
        }
    }
    /// <summary>
    /// Turns each triangle into three edges stored as six indices, so 6 indices give 12, with
    /// capacity raised to twice the index count first. Trailing indices that do not complete a
    /// triangle are ignored, and an empty Indices returns before newIndices is reset.
    /// </summary>
    public void GetWireframeOverlayIndices(IwTArray<int> newIndices)
    {
        if (newIndices == null) throw new ArgumentNullException(nameof(newIndices));

        if (Indices.Size == 0)
            return;

        newIndices.ReSet();

        int neededDataSize = Indices.Size * 2;
        if (newIndices.DataSize < neededDataSize)
            newIndices.SetDataSize(neededDataSize);

        // triangles: [i0 i1 i2] => edges: i0-i1, i1-i2, i2-i0
        for (int i = 0; i + 2 < Indices.Size; i += 3)
        {
            int i0 = Indices[i + 0];
            int i1 = Indices[i + 1];
            int i2 = Indices[i + 2];

            newIndices.Add(i0); newIndices.Add(i1);
            newIndices.Add(i1); newIndices.Add(i2);
            newIndices.Add(i2); newIndices.Add(i0);
        }
    }
    /// <summary>
    /// Creates the overlay when missing; otherwise it only copies the current transform, so index
    /// changes need CreateWireframeOverlay again.
    /// </summary>
    public void UpdateWireframeOverlay()
    {
        if (WireframeOverlay == null)
        {
            CreateWireframeOverlay();
            return;
        }

        WireframeOverlay.SetObjectToWorldTransformFrom(ObjectToWorldTransform);
    }

    /// <summary>
    /// Replaces any existing overlay with a new edge drawable on the same vertex mesh, filled with
    /// this mesh's triangle edges, one flag per edge and one subset spanning all edge indices.
    /// </summary>
    public void CreateWireframeOverlay()
    {
        if (IsDisposed || VBMesh is null || VBMesh.IsDisposed) return;
        WireframeOverlay?.Dispose();

        WireframeOverlay = VBMesh.AddDrawableInstance(
            this.Owner,
            MeshPrimitiveType.MeshEdge,
            null);

        WireframeOverlay.SetObjectToWorldTransformFrom(ObjectToWorldTransform);
        GetWireframeOverlayIndices(WireframeOverlay.Indices);
        WireframeOverlay.IndicesModified = true;
        WireframeOverlay.ShaderFlagsModified = true;
        WireframeOverlay.LineWidth = 1.0f;

        // Wireframe overlays are edge meshes, so their flags are per edge.
        // Indices stored above are expanded/unpacked format: two ints per edge.
        WireframeOverlay.ShaderFlags.SetSizeExact(WireframeOverlay.Indices.Size / 2);

        ShaderIBSubset ss = WireframeOverlay.Subsets[0];
        ss.ScreenSizeInPixels = 0.5f;
        ss.Color = new ColorVector4f(0, 0, 0, 1);
        ss.ColorBack = new ColorVector4f(0, 0, 0, 1);
        ss.StartIndex = 0;
        ss.EndIndex = WireframeOverlay.Indices.Size;
        ss.ScaleFactor = 1.0f;
        ss.TextureID = 0;

        // Uses the rounded-line program with drawLine overlay.
        ss.Effect = BuiltInVulkanEffects.RoundedLineOnMesh;
    }
    /// <summary>
    /// Returns an independent copy of Indices sized exactly to its count.
    /// </summary>
    public IwTArray<int> GetIndices()
    {
        IwTArray<int> copy = new(Indices);
        copy.SetSizeExact(copy.Size);
        return copy;
    }

    /// <summary>
    /// Reuses the caller's array after clearing it.
    /// </summary>
    public void GetIndices(IwTArray<int> indices)
    {
        if (indices == null) throw new ArgumentNullException(nameof(indices));
        indices.ReSet();

        if (Indices.Size > 0)
            indices.Append(Indices);
    }

    /// <summary>
    /// Copies indices and assigns one subset per range between consecutive start entries, so N
    /// starts give N-1 subsets. Materials repeat by modulo: starts 0, 6, 12 with one material give
    /// two subsets both using it. Subsets beyond N-1 keep their old ranges, and a null material
    /// list falls back to the single-list overload.
    /// </summary>
    public void SetIndices(IwTArray<int> indices, IwTArray<int> materialStartIndices, IwTArray<IwMaterialInstance> materials)
    {
        if (materials == null)
        {
            SetIndices(indices);
            return;
        }

        Indices.ReSet();
        Indices.Append(indices);

        for (int i = Subsets.Size; i < materialStartIndices.Size - 1; ++i)
            Subsets.Add(new ShaderIBSubset(this));

        for (int i = 0; i < materialStartIndices.Size - 1; ++i)
        {
            Subsets[i].StartIndex = materialStartIndices[i];
            Subsets[i].EndIndex = materialStartIndices[i + 1];
            Subsets[i].TextureID = i;

            _ = Subsets[i].EndIndex;

            IwMaterialInstance mat = materials[i % materials.Size];
            Subsets[i].MaterialInstance = mat;

            if (mat is not null)
            {
                // Null entries leave the subset's appearance as it was.
                Subsets[i].RefreshMaterialAppearance(true);
            }
        }

        IndicesModified = true;
    }

    /// <summary>
    /// Replaces Indices and makes subset 0 span all of them; a null or empty list clears Indices
    /// and leaves subset ranges untouched. Either way IndicesModified is raised.
    /// </summary>
    public void SetIndices(IwTArray<int>? indices)
    {
        Indices.ReSet();

        int count = indices?.Size ?? 0;
        if (count > 0 && indices is not null)
        {
            // oldCount is 0 after the ReSet above, so end equals count.
            int oldCount = Indices.Size;
            Indices.Append(indices);

            int end = count + oldCount;
            Subsets[0].StartIndex = 0;
            Subsets[0].EndIndex = end;
        }

        IndicesModified = true;
    }

    /// <summary>
    /// Builds indices 0 to n-1 for n vertices and makes subset 0 visible over all of them, with the
    /// given effect and LineWidth as its pixel size.
    /// </summary>
    public void MakeVertexIndices(BuiltInVulkanEffects effect)
    {
        // Vertex stride == 1, so vertex count == index count before expansion.
        Indices.SetSize(VBMesh?.GetVertexCount() ?? 0);
        for (int i = 0; i < Indices.Size; i++)
            Indices[i] = i;

        if (Subsets.Size > 0)
        {
            Subsets[0].StartIndex = 0;
            Subsets[0].EndIndex = Indices.Size;
            Subsets[0].Effect = effect;
            Subsets[0].ScreenSizeInPixels = LineWidth;
            Subsets[0].Visible = true;
        }

        // Vertex drawing consumes one Flag1f per vertex.
        ShaderFlags.SetSizeExact(Indices.Size);
    }

    /// <summary>
    /// Builds the same indices, read later in pairs (0,1), (2,3) and so on; an odd vertex count
    /// leaves one index unpaired, and EnsurePrimitiveFlags then throws on the next flush.
    /// </summary>
    public void MakeEdgeIndices(BuiltInVulkanEffects effect)
    {
        // For edges, vertex count is also the source index count.
        Indices.SetSize(VBMesh?.GetVertexCount() ?? 0);
        for (int i = 0; i < Indices.Size; i++)
            Indices[i] = i;

        if (Subsets.Size > 0)
        {
            Subsets[0].StartIndex = 0;
            Subsets[0].EndIndex = Indices.Size;
            Subsets[0].Effect = effect;
            Subsets[0].ScreenSizeInPixels = LineWidth;
            Subsets[0].Visible = true;
        }

        // Edge drawing consumes one Flag1f per edge.
        ShaderFlags.SetSizeExact(Indices.Size / 2);
    }

    /// <summary>
    /// Unlike the vertex and edge variants, this leaves the subsets as they are.
    /// </summary>
    public void MakeFaceIndices()
    {
        // Sets one index per vertex and then one flag per three of those indices. Example:
        // 9 vertices give 9 indices and 3 flag slots.
        Indices.SetSize(VBMesh?.GetVertexCount() ?? 0);
        for (int i = 0; i < Indices.Size; i++)
            Indices[i] = i;

        // Face drawing consumes one Flag1f per triangle.
        ShaderFlags.SetSizeExact(Indices.Size / 3);
    }

    public void SetMaterialVisibility(int attribute, bool visible)
    {
        EnsureSubset(attribute);
        Subsets[attribute].Visible = visible;
    }

    /// <summary>
    /// Adds subsets until index is valid, each with AddShaderSubset's per-type effect.
    /// </summary>
    private void EnsureSubset(int index)
    {
        while (index >= Subsets.Size)
            AddShaderSubset();
    }

    public override string ToString()
    {
        return $"ShaderIBMesh {MeshType} Indices ScreenSizeInPixels = {Indices.Size}";
    }
}
