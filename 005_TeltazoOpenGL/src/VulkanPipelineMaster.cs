/*
 * Keeps the process-wide Vulkan render state for the viewport: a pipeline table indexed by effect,
 * a shared camera uniform block, push-constant staging arrays, and the descriptor set layouts,
 * pools and sets that every pipeline binds. EnsureSharedVulkanResources builds these after
 * CreateAllPipelines. DeleteSharedVulkanResources tears them down in dependency order and raises
 * an epoch, so per-mesh descriptors made earlier fail their validity checks. Each frame,
 * AddDrawableToPipelines queues mesh subsets onto per-pipeline layers,
 * TryPrepareTextureResourcesAndBeginFrame prepares geometry, IDs and textures for the drawable
 * set, and OnRender refreshes and uploads the camera block, binds sets 0 and 3, and draws layers 0
 * to 3. Per-mesh flag, primitive-record and texture sets come from growing pool lists, backed by a
 * small LIFO cache of recycled sets per kind.
 */
using Silk.NET.Core.Native;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using static Silk.NET.Vulkan.Vk;
using Teltazo.SolidsSharp.Core;

using Silk.NET.Vulkan;
using System.Runtime.InteropServices;
using Silk.NET.Vulkan.Extensions.KHR;
using System;

using System.Diagnostics;
using System.Buffers;
using System.Threading.Channels;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp;
using System.Linq;

namespace Teltazo.OpenGL;

public static partial class VulkanPipelineMaster
{
    // Shared camera data: view and projection matrices, highlight colors,
    // color palette, HDRI parameters, two section planes with section info,
    // then the world-up vector and its axis index.
    public const int SharedCameraFloatCount = 592;
    /// <summary>
    /// Float offsets inside SharedCamreaData, each block four floats wide: plane 0 fills 572–575,
    /// plane 1 576–579, section info 580–583, the section origin and radius 584–587, and the
    /// world-up vector with its axis index 588–591, ending exactly at SharedCameraFloatCount.
    /// </summary>
    public const int SectionPlane0Float = 572;
    public const int SectionPlane1Float = 576;
    public const int SectionInfoFloat = 580;
    public const int SectionAuxFloat = 584;
    public const int WorldUpFloat = 588;
    /// <summary>
    /// A zero handle means the dummy material-texture set does not exist yet.
    /// EnsureDummyTextureDescriptorSet tests this handle, and DeleteSharedVulkanResources resets it
    /// to default so the set is allocated again after a rebuild.
    /// </summary>
    public static Silk.NET.Vulkan.DescriptorSet DummyTextureDescriptorSet = default;
    public static Silk.NET.Vulkan.DescriptorPool? DummyTextureDescriptorPool = null;
    
    /// <summary>
    /// Indexed by the integer value of BuiltInVulkanEffects. CreateAllPipelines fills one slot per
    /// enum value and leaves null any value it does not assign, so every reader here skips null
    /// entries or asserts on them.
    /// </summary>
    public static IwTArray<VulkanPipeline> Pipelines = new IwTArray < VulkanPipeline > ();
    /// <summary>
    /// Read by InvalidateActiveMeshDescriptorSets, which releases the per-mesh descriptors and text
    /// texture of every mesh in the set.
    /// </summary>
    public static HashSet <ShaderIBMesh>     ActiveMeshes = new HashSet <ShaderIBMesh>();
    /// <summary>
    /// Staging copy of the 128-byte push-constant block, matching the single 128-byte range in the
    /// shared pipeline layout. Floats 0–15 hold the model matrix, 16–19 pixel size, radius or width
    /// and instance offset, 20–27 front and back colors, 28 an ID or flag word, 29 the primitive
    /// base, and 30–31 display flags, extra data or the z offset. Several setters share a slot, so
    /// the last call before a push wins.
    /// </summary>
    public static readonly float[] _pushModelColorsID = new float[32];
    /// <summary>
    /// A second 32-float block, filled only by SetPushMaterialInfo, which also sets
    /// _hasPushMaterialInfo.
    /// </summary>
    public static readonly float[] _pushMaterialInfo = new float[32];
    /// <summary>
    /// Mirror of the camera uniform buffer. The setters below write into it, and
    /// UpdateViewProjBuffer uploads all 592 floats at once.
    /// </summary>
    public static readonly float[] SharedCamreaData = new float[SharedCameraFloatCount];
    /// <summary>
    /// Number of section planes packed by the latest SetSectionPlanes call, from 0 to 2.
    /// ClearSectionPlanes resets it to 0.
    /// </summary>
    public static int SectionPlaneCount { get; private set; }
    public static BufferInfo?        ViewProjBufferInfo { get; set; }
    /// <summary>
    /// 592 floats × 4 bytes = 2368 bytes. Used both as the camera buffer size and as the range
    /// written into binding 0 of the global set.
    /// </summary>
    public static int SharedCameraDataSizeInBytes { get; set; } = SharedCameraFloatCount * sizeof(float);
    public static Silk.NET.Vulkan.PipelineLayout? SharedPipelineLayout { get; set; } = null;

    /// <summary>
    /// Returns the layout built by EnsureSharedVulkanResources. Throws InvalidOperationException
    /// while it is still null, e.g. before CreateAllPipelines or after DeleteSharedVulkanResources.
    /// </summary>
    public static Silk.NET.Vulkan.PipelineLayout RequireSharedPipelineLayout()
    {
        return SharedPipelineLayout
            ?? throw new InvalidOperationException("The shared Vulkan pipeline layout has not been initialized.");
    }
    
    public static Silk.NET.Vulkan.DescriptorSetLayout?               SharedGlobalDescriptorSetLayout { get; set; }
    

    public static Silk.NET.Vulkan.DescriptorPool?                    SharedGlobalDescriptorPool { get; set; }
    public static Silk.NET.Vulkan.DescriptorSet?                     SharedGlobalDescriptorSet { get; set; }

    public static Silk.NET.Vulkan.DescriptorSetLayout?               SharedPerPipelineDescriptorSetLayout { get; set; }
    public static Silk.NET.Vulkan.DescriptorPool?                    SharedPerPipelineDescriptorPool { get; set; }
    public static Silk.NET.Vulkan.DescriptorSet?                     SharedPerPipelineDescriptorSet { get; set; }
    /// <summary>
    /// Both samplers are created together by EnsureSharedSamplers. The HDRI sampler is also the
    /// sampler paired with the dummy texture in the per-pipeline set, in the dummy material-texture
    /// set and in the global texture array.
    /// </summary>
    public static Silk.NET.Vulkan.Sampler? SharedPerPipelineHdriSampler { get; set; }
    public static Silk.NET.Vulkan.Sampler? SharedPerPipelineTextSampler { get; set; }
    public static VulkanTextureInfo? DummySampledTexture { get; set; }
    /// <summary>
    /// True once bindings 0 and 1 of the per-pipeline set hold images, either the dummy written by
    /// BindDummyImagesToSharedPerPipelineSet or real ones reported through
    /// MarkSharedPerPipelineSetHasImages.
    /// </summary>
    public static bool SharedPerPipelineSetHasImages { get; private set; }

    public static Silk.NET.Vulkan.DescriptorSetLayout?               SharedMeshFlagsDescriptorSetLayout { get; set; }
    /// <summary>
    /// Each per-mesh descriptor kind keeps a list of pools. Allocation uses the last entry, and a
    /// new pool is appended when that one runs out, so the lists only grow until
    /// DeleteSharedVulkanResources destroys them all.
    /// </summary>
    public static IwTArray<Silk.NET.Vulkan.DescriptorPool?>          SharedMeshFlagsDescriptorPools { get; set; } = new IwTArray<Silk.NET.Vulkan.DescriptorPool?>();
    public static Silk.NET.Vulkan.DescriptorSetLayout?               SharedPrimitiveRecordsDescriptorSetLayout { get; set; }
    public static IwTArray<Silk.NET.Vulkan.DescriptorPool?>          SharedPrimitiveRecordsDescriptorPools { get; set; } = new IwTArray<Silk.NET.Vulkan.DescriptorPool?>();
    public static Silk.NET.Vulkan.DescriptorSetLayout?               SharedTextureDescriptorSetLayout { get; set; }
    public static IwTArray<Silk.NET.Vulkan.DescriptorPool?>          SharedTextureDescriptorPools { get; set; } = new IwTArray<Silk.NET.Vulkan.DescriptorPool?>();
    /// <summary>
    /// Cap on each recycled-set list. RecycleDescriptorSet refuses a set once its list already
    /// holds 64 entries.
    /// </summary>
    private const int MaxCachedDescriptorSets = 64;
    private static readonly List<CachedDescriptorSet> _freeMeshFlagsSets = [];
    private static readonly List<CachedDescriptorSet> _freePrimitiveRecordSets = [];
    private static readonly List<CachedDescriptorSet> _freeTextureSets = [];
    /// <summary>
    /// Starts at 1 and is raised by DeleteSharedVulkanResources. Per-mesh buffer infos store the
    /// value they were created under, and the validity checks reject an info whose epoch differs
    /// even when its handles are nonzero.
    /// </summary>
    public static ulong SharedDescriptorEpoch { get; private set; } = 1;
    private static bool _loggedSectionPack;

    /// <summary>
    /// A recycled descriptor set paired with the pool it was allocated from, so a later taker can
    /// confirm that pool is still listed.
    /// </summary>
    private readonly struct CachedDescriptorSet
    {
        public Silk.NET.Vulkan.DescriptorSet Set { get; init; }
        public Silk.NET.Vulkan.DescriptorPool Pool { get; init; }
    }

    /// <summary>
    /// Maps a cache kind to its free list. Any other kind yields null, which makes both recycling
    /// and taking return false.
    /// </summary>
    private static List<CachedDescriptorSet>? GetDescriptorCache(
        VulkanBackend.DescriptorCacheKind kind)
    {
        return kind switch
        {
            VulkanBackend.DescriptorCacheKind.MeshFlags => _freeMeshFlagsSets,
            VulkanBackend.DescriptorCacheKind.PrimitiveRecords => _freePrimitiveRecordSets,
            VulkanBackend.DescriptorCacheKind.Texture => _freeTextureSets,
            _ => null
        };
    }

    /// <summary>
    /// Stores a set for reuse by the next TryTakeCachedDescriptorSet of the same kind. Returns
    /// false and keeps nothing for a zero handle, an unknown kind or a full list.
    /// </summary>
    public static bool RecycleDescriptorSet(
        VulkanBackend.DescriptorCacheKind kind,
        Silk.NET.Vulkan.DescriptorSet set,
        Silk.NET.Vulkan.DescriptorPool pool)
    {
        if (set.Handle == 0)
        {
            return false;
        }

        var cache = GetDescriptorCache(kind);
        if (cache is null || cache.Count >= MaxCachedDescriptorSets)
        {
            return false;
        }

        cache.Add(new CachedDescriptorSet { Set = set, Pool = pool });
        return true;
    }

    /// <summary>
    /// Reports whether pool is still one of the pools listed for kind, using a linear scan that
    /// compares handles. Zero handles and unknown kinds give false. After
    /// DeleteSharedVulkanResources empties the lists, every earlier pool reads as dead.
    /// </summary>
    public static bool IsPoolAlive(VulkanBackend.DescriptorCacheKind kind, Silk.NET.Vulkan.DescriptorPool pool)
    {
        if (pool.Handle == 0)
        {
            return false;
        }

        var pools = kind switch
        {
            VulkanBackend.DescriptorCacheKind.MeshFlags => SharedMeshFlagsDescriptorPools,
            VulkanBackend.DescriptorCacheKind.PrimitiveRecords => SharedPrimitiveRecordsDescriptorPools,
            VulkanBackend.DescriptorCacheKind.Texture => SharedTextureDescriptorPools,
            _ => null
        };
        if (pools is null)
        {
            return false;
        }

        for (int i = 0; i < pools.Size; i++)
        {
            // Null entries in a pool list are skipped rather than matched.
            if (pools[i].HasValue && pools[i]!.Value.Handle == pool.Handle)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A flags descriptor is usable only when its set and buffer handles are nonzero, it was
    /// created under the current epoch, and its pool is still listed. EnsureMeshFlagsBufferInfo
    /// reuses a buffer only when all four hold.
    /// </summary>
    public static bool IsMeshFlagsDescriptorValid(in MeshFlagsBufferInfo flags)
    {
        return flags.DescriptorSet.Handle != 0
            && flags.FlagsBuffer.Handle != 0
            && flags.DescriptorEpoch == SharedDescriptorEpoch
            && IsPoolAlive(VulkanBackend.DescriptorCacheKind.MeshFlags, flags.DescriptorPool);
    }

    /// <summary>
    /// Applies the same four checks as the mesh-flags case, against the primitive-record pool list.
    /// EnsurePrimitiveRecordBufferInfo depends on it.
    /// </summary>
    public static bool IsPrimitiveRecordDescriptorValid(in PrimitiveRecordBufferInfo records)
    {
        return records.DescriptorSet.Handle != 0
            && records.Buffer.Handle != 0
            && records.DescriptorEpoch == SharedDescriptorEpoch
            && IsPoolAlive(VulkanBackend.DescriptorCacheKind.PrimitiveRecords, records.DescriptorPool);
    }

    /// <summary>
    /// Pops the most recently recycled set of the given kind (LIFO). The popped entry is removed
    /// even when it is rejected for a zero handle or an unlisted pool. Only one entry is examined
    /// per call, so false can come back while older entries remain.
    /// </summary>
    public static bool TryTakeCachedDescriptorSet(
        VulkanBackend.DescriptorCacheKind kind,
        out Silk.NET.Vulkan.DescriptorSet set,
        out Silk.NET.Vulkan.DescriptorPool pool)
    {
        set = default;
        pool = default;
        var cache = GetDescriptorCache(kind);
        if (cache is null || cache.Count == 0)
        {
            return false;
        }

        int last = cache.Count - 1;
        var cached = cache[last];
        cache.RemoveAt(last);
        set = cached.Set;
        pool = cached.Pool;
        if (set.Handle == 0 || !IsPoolAlive(kind, pool))
        {
            set = default;
            pool = default;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Provides one set with the per-mesh texture layout. It tries the texture cache first, then
    /// the newest texture pool. If that pool reports out-of-pool-memory or fragmentation, it
    /// allocates from a new pool that is appended to the list. Returns false without allocating
    /// while a frame records or before the layout and first pool exist; any other Vulkan failure
    /// throws.
    /// </summary>
    public static unsafe bool TryAllocateTextureDescriptorSet(
        out Silk.NET.Vulkan.DescriptorSet descriptorSet,
        out Silk.NET.Vulkan.DescriptorPool descriptorPool)
    {
        Silk.NET.Vulkan.DescriptorPool newPool = default;
        descriptorSet = default;
        descriptorPool = default;
        // The pattern matches also copy the layout into a local, whose address PSetLayouts needs,
        // and pick the newest pool as the allocation target.
        if (Graphics.Vulkan is null
            || Graphics.Vulkan.IsFrameRecording
            || SharedTextureDescriptorSetLayout is not Silk.NET.Vulkan.DescriptorSetLayout layout
            || SharedTextureDescriptorPools.Size == 0
            || SharedTextureDescriptorPools.LastElement is not Silk.NET.Vulkan.DescriptorPool currentPool)
        {
            return false;
        }

        // A cached set keeps its earlier image writes. EnsureDummyTextureDescriptorSet rewrites
        // all 14 bindings of whatever set it receives, cached or new.
        if (TryTakeCachedDescriptorSet(
                VulkanBackend.DescriptorCacheKind.Texture,
                out descriptorSet,
                out descriptorPool))
        {
            return true;
        }

        Silk.NET.Vulkan.DescriptorSetAllocateInfo allocateInfo = new()
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = currentPool,
            DescriptorSetCount = 1,
            PSetLayouts = &layout
        };
        // Counts every vkAllocateDescriptorSets call, including the retry on a new pool further
        // down.
        VulkanFrameCallCounters.NoteAllocateDescriptorSets();
        var result = Graphics.Vulkan._vk.AllocateDescriptorSets(
            Graphics.Vulkan._device,
            &allocateInfo,
            out descriptorSet);
        if (result == Result.Success)
        {
            descriptorPool = currentPool;
            return true;
        }

        // Only the two pool-exhaustion results lead to a new pool. Every other error result
        // throws.
        if (result != Result.ErrorOutOfPoolMemory && result != Result.ErrorFragmentedPool)
        {
            throw new InvalidOperationException(
                $"Failed to allocate material texture descriptor set: {result}");
        }

        // The replacement pool holds up to 2000 sets and 10000 combined image samplers,
        // independent of the maxMeshesPerPool passed to EnsurePerMeshTextureDescriptorSetLayout.
        // FreeDescriptorSetBit allows sets to be freed one at a time.
        Silk.NET.Vulkan.DescriptorPoolSize poolSize = new()
        {
            Type = DescriptorType.CombinedImageSampler,
            DescriptorCount = 10000
        };
        Silk.NET.Vulkan.DescriptorPoolCreateInfo poolCreateInfo = new()
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            MaxSets = 2000,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit
        };
        result = Graphics.Vulkan._vk.CreateDescriptorPool(
            Graphics.Vulkan._device,
            &poolCreateInfo,
            null,
            out newPool);
        if (result != Result.Success)
        {
            throw new InvalidOperationException(
                $"Failed to create a material texture descriptor pool: {result}");
        }
        // Appended before allocating, so it becomes LastElement for later allocations and
        // IsPoolAlive accepts sets taken from it.
        SharedTextureDescriptorPools.Add(newPool);

        allocateInfo.DescriptorPool = newPool;
        VulkanFrameCallCounters.NoteAllocateDescriptorSets();
        result = Graphics.Vulkan._vk.AllocateDescriptorSets(
            Graphics.Vulkan._device,
            &allocateInfo,
            out descriptorSet);
        if (result != Result.Success)
        {
            throw new InvalidOperationException(
                $"Failed to allocate material texture descriptor set from a new pool: {result}");
        }

        descriptorPool = newPool;
        return true;
    }

    /// <summary>
    /// Forgets every recycled set without freeing it. DeleteSharedVulkanResources calls this right
    /// after the epoch bump and before destroying the pools that own those sets.
    /// </summary>
    private static void ClearCachedDescriptorSets()
    {
        _freeMeshFlagsSets.Clear();
        _freePrimitiveRecordSets.Clear();
        _freeTextureSets.Clear();
    }

    /// <summary>
    /// Forces every active mesh to rebuild its per-mesh GPU state. Material texture descriptors are
    /// invalidated, flags, primitive records and text texture are marked modified, the text texture
    /// is disposed, and existing flag and primitive-record infos are disposed and cleared, so the
    /// next Ensure call creates new ones.
    /// </summary>
    internal static void InvalidateActiveMeshDescriptorSets()
    {
        VulkanMaterialTextureDescriptor.InvalidateAllDescriptors();
        foreach (var mesh in ActiveMeshes)
        {
            mesh.ShaderFlagsModified = true;
            mesh.PrimitiveRecordsModified = true;
            mesh.TextTexture?.Dispose();
            mesh.TextTexture = null;
            mesh.TextTextureModified = true;
            if (mesh.VulkanShaderFlagsSSBO is MeshFlagsBufferInfo flags)
            {
                flags.Dispose();
                mesh.VulkanShaderFlagsSSBO = null;
            }
            if (mesh.VulkanPrimitiveRecordsSSBO is PrimitiveRecordBufferInfo records)
            {
                records.Dispose();
                mesh.VulkanPrimitiveRecordsSSBO = null;
            }
        }
    }

    /// <summary>
    /// Copies the first 32 floats. A null or shorter array is ignored, leaving the previous block
    /// and flag unchanged.
    /// </summary>
    public static void SetPushMaterialInfo(float[] materialInfo)
    {
        if (materialInfo is null || materialInfo.Length < 32)
        {
            return;
        }

        Array.Copy(materialInfo, 0, _pushMaterialInfo, 0, 32);
        _hasPushMaterialInfo = true;
    }


    /// <summary>
    /// The setters in this class only ever set these flags to true.
    /// </summary>
    public static bool _hasPushMaterialInfo = false;
    public static bool _hasPushConstants = false;
    private static bool _vertexNormalLinesRequested = false;

    /// <summary>
    /// Makes OnRender draw vertex normals after layer 1 of the scene pass.
    /// ClearAllMeshesOnAllLayers turns the request off again.
    /// </summary>
    public static void RequestVertexNormalLines()
    {
        _vertexNormalLinesRequested = true;
    }

    /// <summary>
    /// Null or short input is ignored, so the previous matrix stays in slots 0–15.
    /// </summary>
    public static void SetPushModelMatrix(float[] modelMatrix)
    {
        // Pack column-major to float positions 0..15
        if (modelMatrix is null || modelMatrix.Length < 16)
        {
            return;
        }

        Array.Copy(modelMatrix, 0, _pushModelColorsID, 0, 16);
        _hasPushConstants = true;
    }

     /// <summary>
     /// Fills slots 16–19. SetPushMaterialClipperObjectID also writes slot 18, so it and
     /// radiusOrWidth replace each other.
     /// </summary>
     public static void SetPushPixelSize(float xPixels, float yPixels, float radiusOrWidth, float instanceOffset)
    {
        _pushModelColorsID[16] = xPixels;                
        _pushModelColorsID[17] = yPixels;                
        _pushModelColorsID[18] = radiusOrWidth;
        _pushModelColorsID[19] = instanceOffset;
        _hasPushConstants = true;
    }

   /// <summary>
   /// The front color goes to 20–23 and the back-face color to 24–27, each in R, G, B, A order.
   /// </summary>
   public static void SetPushColors(ColorVector4f color, ColorVector4f backFaceColor)
    {
        _pushModelColorsID[20] = color.R;                
        _pushModelColorsID[21] = color.G;
        _pushModelColorsID[22] = color.B;
        _pushModelColorsID[23] = color.A;
        _pushModelColorsID[24] = backFaceColor.R;
        _pushModelColorsID[25] = backFaceColor.G;
        _pushModelColorsID[26] = backFaceColor.B;
        _pushModelColorsID[27] = backFaceColor.A;
        _hasPushConstants = true;
    }


    /// <summary>
    /// Slot 28 receives the number converted to float, not its bit pattern, so it is exact only up
    /// to 16,777,216. SetPushDiffuseTextureEnabled, SetPushPbrMaterialFlags and
    /// SetPushMaterialReference write the same slot, and the last call before a push wins.
    /// </summary>
    public static void SetPushUniqueID(uint uniqueID)
    {
        _pushModelColorsID[28] = uniqueID;
        _hasPushConstants = true;
    }

    /// <summary>
    /// Shares slot 18 with the radius or width from SetPushPixelSize. The ID is stored as its float
    /// value.
    /// </summary>
    public static void SetPushMaterialClipperObjectID(uint objectID)
    {
        _pushModelColorsID[18] = objectID;
        _hasPushConstants = true;
    }

    /// <summary>
    /// Encodes the flag as 1.0 or 0.0 in slot 28.
    /// </summary>
    public static void SetPushDiffuseTextureEnabled(bool enabled)
    {
        _pushModelColorsID[28] = enabled ? 1.0f : 0.0f;
        _hasPushConstants = true;
    }

    public static void SetPushPbrMaterialFlags(uint flags)
    {
        _pushModelColorsID[28] = flags;
        _hasPushConstants = true;
    }

    public static void SetPushMaterialReference(uint materialReference)
    {
        _pushModelColorsID[28] = materialReference;
        _hasPushConstants = true;
    }


    /// <summary>
    /// SetPushExtraData also writes slot 30, as data0.
    /// </summary>
    public static void SetPushDisplayFlags(float flags)
    {
        _pushModelColorsID[30] = flags;
        _hasPushConstants = true;
    }

    /// <summary>
    /// Slot 29 gets the uint as a float value.
    /// </summary>
    public static void SetPushPrimitiveBase(uint primitiveBase)
    {
        _pushModelColorsID[29] = primitiveBase;
        _hasPushConstants = true;
    }

    /// <summary>
    /// Slot 31 is shared with data1 of SetPushExtraData.
    /// </summary>
    public static void SetPushZPushForward(float zOffset)
    {
        _pushModelColorsID[31] = zOffset;
        _hasPushConstants = true;
    }
    
    /// <summary>
    /// Writes slots 30 and 31 together, replacing the display flags and the z offset.
    /// </summary>
    public static void SetPushExtraData(float data0, float data1)
    {
        _pushModelColorsID[30] = data0;                
        _pushModelColorsID[31] = data1;

        _hasPushConstants = true;
    }

    /// <summary>
    /// Empties every layer of every pipeline and cancels a pending vertex-normal request.
    /// </summary>
    public static void ClearAllMeshesOnAllLayers()
    {
        _vertexNormalLinesRequested = false;
        foreach (var p in Pipelines)
        {
            p?.ClearAllMeshesOnAllLayers();
        }
    }

    /// <summary>
    /// Collects each renderable mesh once across all layers of all pipelines, in first-seen order.
    /// On the way it compacts each layer in place, dropping null and non-renderable entries. Called
    /// while preparing a frame and again for the normal-line draw.
    /// </summary>
    public static IwTArray<ShaderIBMesh> GetSceneDrawables()
    {
        var result = new IwTArray<ShaderIBMesh>();
        // seen is built over result, and AddUnique is the only step that fills it. A mesh queued
        // on several layers or pipelines is therefore returned once.
        var seen = new IwHashArray<ShaderIBMesh>(result, 20);
        foreach (var pipeline in Pipelines)
        {
            if (pipeline is null)
            {
                continue;
            }

            foreach (var layer in pipeline.DrawableLayers)
            {
                // The two-index compaction keeps order. Example: [A, null, B, C] with C not
                // renderable copies B to index 1, ends with write = 2, and removes the last two
                // entries.
                int write = 0;
                int count = layer.Size;
                for (int read = 0; read < count; read++)
                {
                    var mesh = layer[read];
                    // The `!= true` test also rejects a null mesh.
                    if (mesh?.CanRender != true)
                    {
                        continue;
                    }

                    if (write != read)
                    {
                        layer[write] = mesh;
                    }
                    write++;
                    seen.AddUnique(mesh);
                }

                if (write != count)
                {
                    // A single range removal after the loop avoids shifting the list once per
                    // dropped entry.
                    layer.RemoveAt(write, count - write);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Packs four RGBA colors into floats 32–47 of the camera block, in argument order.
    /// </summary>
    public static void SetHoverHighColors(  IwColor hover,  IwColor objectHilight, IwColor subObjectHilight, IwColor hoverHilight)
    {

        SharedCamreaData[32] = hover.RF;
        SharedCamreaData[33] = hover.GF;
        SharedCamreaData[34] = hover.BF;
        SharedCamreaData[35] = hover.AF;
        SharedCamreaData[36] = objectHilight.RF;
        SharedCamreaData[37] = objectHilight.GF;
        SharedCamreaData[38] = objectHilight.BF;
        SharedCamreaData[39] = objectHilight.AF;

        SharedCamreaData[40] = subObjectHilight.RF;
        SharedCamreaData[41] = subObjectHilight.GF;
        SharedCamreaData[42] = subObjectHilight.BF;
        SharedCamreaData[43] = subObjectHilight.AF;

        SharedCamreaData[44] = hoverHilight.RF;
        SharedCamreaData[45] = hoverHilight.GF;
        SharedCamreaData[46] = hoverHilight.BF;
        SharedCamreaData[47] = hoverHilight.AF;
    }

    /// <summary>
    /// Color i lands at floats 48+4i to 51+4i; e.g. color 3 fills 60–63. 128 colors end at float
    /// 559, just below the HDRI block at 560.
    /// </summary>
    public static void SetColorPalatte(IwColor[] ColorPalatte)
    {
        for (int i = 0; i < ColorPalatte.Length; i++)
        {
            SharedCamreaData[48+(i*4)+0] = ColorPalatte[i].RF;
            SharedCamreaData[48+(i*4)+1] = ColorPalatte[i].GF;
            SharedCamreaData[48+(i*4)+2] = ColorPalatte[i].BF;
            SharedCamreaData[48+(i*4)+3] = ColorPalatte[i].AF;
        }
    }

    /// <summary>
    /// Writes the HDRI block at floats 560–571. Float 564 always gets the sRGB swapchain flag, and
    /// 560, 561 and 563 are zeroed. When hdri is null the method stops there, so 562 and 565–571
    /// keep whatever the previous image wrote.
    /// </summary>
    public static void SetHdriShaderParameters(Teltazo.Imaging.IwHDRIImage? hdri)
    {
        SharedCamreaData[564] = Graphics.Vulkan?.UsesSrgbSwapchain == true ? 1.0f : 0.0f;
        SharedCamreaData[560] = 0.0f;
        SharedCamreaData[561] = 0.0f;
        SharedCamreaData[563] = 0.0f;

        if (hdri is null)
        {
            return;
        }

        SharedCamreaData[562] = (float)hdri.DiffuseStrength;
        // 0.01745329252 is π/180, so rotation and tilt go from degrees to radians.
        SharedCamreaData[565] = (float)hdri.MapRotation * 0.01745329252f;
        SharedCamreaData[566] = (float)hdri.MapTilt * 0.01745329252f;
        SharedCamreaData[567] = hdri.Quality;

        // The three view rotations are stored negated, followed by a zero pad at 571.
        SharedCamreaData[568] = (float)-hdri.ViewXRotRad;
        SharedCamreaData[569] = (float)-hdri.ViewYRotRad;
        SharedCamreaData[570] = (float)-hdri.ViewZRotRad;
        SharedCamreaData[571] = 0f;
    }

    /// <summary>
    /// Zeroes floats 572–587 (both planes, the section info and the origin-radius block) and stops
    /// before the world-up vector.
    /// </summary>
    public static void ClearSectionPlanes()
    {
        SectionPlaneCount = 0;
        for (int i = SectionPlane0Float; i < WorldUpFloat; i++)
        {
            SharedCamreaData[i] = 0.0f;
        }
    }

    /// <summary>
    /// Rebuilds the section block from scratch, packing nothing unless sectioning and cutaway
    /// display are both on. Planes are tried in Z, X, Y order and at most two fit, so with all
    /// three axes enabled the Y plane is dropped. Section info receives the plane count and the
    /// flip flag, and its current-plane slot is reset to 0.
    /// </summary>
    public static void SetSectionPlanes(IwSectionDescription section, IwAxis2Placement placement)
    {
        ClearSectionPlanes();
        if (!section.SectioningActive || !section.SectionShowCutaway)
        {
            LogSectionPack(section, placement, packed: false);
            return;
        }

        IwVector3d planeOrigin = placement.Origin;
        int count = 0;
        TryAddSectionPlane(section.SectionZAxis, placement.ZAxis, planeOrigin,
            section.SectionFlipCutaway, ref count);
        TryAddSectionPlane(section.SectionXAxis, placement.XAxis, planeOrigin,
            section.SectionFlipCutaway, ref count);
        TryAddSectionPlane(section.SectionYAxis, placement.YAxis, planeOrigin,
            section.SectionFlipCutaway, ref count);
        SectionPlaneCount = count;
        SharedCamreaData[SectionInfoFloat] = count;
        SharedCamreaData[SectionInfoFloat + 1] = section.SectionFlipCutaway ? 1.0f : 0.0f;
        SharedCamreaData[SectionInfoFloat + 2] = 0.0f;
        SharedCamreaData[SectionInfoFloat + 3] = 0.0f;

        IwExtent3d box = section.SectionBoundingBox;
        IwVector3d diag = box.DiagonalVector;
        // Four times the section box diagonal: a diagonal of (3, 4, 0) gives 20. A result below 1,
        // as from a degenerate box, becomes 1e6 instead.
        float radius = (float)diag.Length() * 4.0f;
        if (radius < 1.0f)
        {
            radius = 1e6f;
        }

        // The aux block holds the plane origin xyz followed by the radius.
        SharedCamreaData[SectionAuxFloat + 0] = (float)planeOrigin.x;
        SharedCamreaData[SectionAuxFloat + 1] = (float)planeOrigin.y;
        SharedCamreaData[SectionAuxFloat + 2] = (float)planeOrigin.z;
        SharedCamreaData[SectionAuxFloat + 3] = radius;
        LogSectionPack(section, placement, packed: true);
    }

    private static void LogSectionPack(IwSectionDescription section, IwAxis2Placement placement,
        bool packed)
    {
        if (_loggedSectionPack)
        {
            return;
        }
        _loggedSectionPack = true;
    }

    /// <summary>
    /// Packs one plane as (nx, ny, nz, d), with d = −n·origin, into the slot chosen by count.
    /// Disabled axes, a third plane and a zero axis are skipped without advancing count. Example:
    /// axis (0, 0, 2) normalizes to (0, 0, 1), and origin (0, 0, 5) gives d = −5; with flip the
    /// normal is (0, 0, −1) and d = 5.
    /// </summary>
    private static void TryAddSectionPlane(
        bool enabled,
        IwVector3d axis,
        IwVector3d origin,
        bool flip,
        ref int count)
    {
        // At most two cutting planes are packed.
        if (!enabled || count >= 2)
        {
            return;
        }

        IwVector3d normal = axis;
        normal.UnitizeIfNonZero();
        if (normal.IsZeroVector())
        {
            return;
        }
        if (flip)
        {
            normal = -normal;
        }

        int baseIndex = count == 0 ? SectionPlane0Float : SectionPlane1Float;
        SharedCamreaData[baseIndex + 0] = (float)normal.x;
        SharedCamreaData[baseIndex + 1] = (float)normal.y;
        SharedCamreaData[baseIndex + 2] = (float)normal.z;
        SharedCamreaData[baseIndex + 3] = (float)(-normal.Dot(origin));
        count++;
    }

    /// <summary>
    /// Writes the third float of the section info block, which SetSectionPlanes and
    /// ClearSectionPlanes reset to 0.
    /// </summary>
    public static void SetCurrentSectionPlane(int planeIndex)
    {
        SharedCamreaData[SectionInfoFloat + 2] = planeIndex;
    }

    /// <summary>
    /// Fills floats 0–15; input shorter than 16 is ignored.
    /// </summary>
    public static void SetViewMatrix(float[] viewMatrix)
    {
        if (viewMatrix is null || viewMatrix.Length < 16)
        {
            return;
        }

        Array.Copy(viewMatrix, 0, SharedCamreaData, 0, 16);
    }

    /// <summary>
    /// Fills floats 16–31. OnRender passes a copy with the Y scale negated.
    /// </summary>
    public static void SetProjectionMatrix(float[] projMatrix)
    {
        if (projMatrix is null || projMatrix.Length < 16)
        {
            return;
        }

        Array.Copy(projMatrix, 0, SharedCamreaData, 16, 16);
    }

    /// <summary>
    /// Begins a frame, then prepares and writes all grow-only GPU resources inside
    /// that frame's command buffer before any render pass or push-constant draw
    /// records assume that backing storage.
    /// </summary>
    public static bool TryPrepareTextureResourcesAndBeginFrame(bool clear)
    {
        // Returns false without a backend. Otherwise TryBeginFrame decides the result and receives
        // the preparation step as a callback.
        var backend = Graphics.Vulkan;
        if (backend is null) return false;
        return backend.TryBeginFrame(clear, PrepareTextureResourcesForCurrentDrawSetCore);
    }

    /// <summary>
    /// Preparation callback. It readies the HDRI background and the dummy texture set, gathers the
    /// drawable set, flushes geometry, numbers subsets, prepares volume clippers and textures, then
    /// counts distinct material variants for the materials buffer. Texture preparation runs again
    /// after either compaction step, so meshes pick up the compacted state.
    /// </summary>
    private static void PrepareTextureResourcesForCurrentDrawSetCore()
    {
        BackgroundPipeline.Instance.PrepareHdriBackground();
        EnsureDummyTextureDescriptorSet();

        var drawSet = GetSceneDrawables();
        // IDs start at 1 and run across all subsets of all drawables, visible or not: two meshes
        // with 2 and 3 subsets get 1–2 and 3–5. The check before each increment allows IDs up to
        // 16,777,216 and throws for the next subset.
        int nextObjectID = 0;
        foreach (var mesh in drawSet)
        {
            mesh.FlushIndicesAndVerticesVuklan();
            foreach (var subset in mesh.Subsets)
            {
                if (nextObjectID == 16777216)
                {
                    throw new InvalidOperationException(
                        "Too many viewport subsets for unique GPU object IDs.");
                }
                subset.ObjectID = ++nextObjectID;
            }
        }

        VulkanVolumeClippers.Prepare(drawSet);
        // Usage tracking brackets the preparation loop; if the completion step compacts, every
        // mesh is prepared again.
        VulkanGlobalMaterialTextures.BeginFrameUsageTracking();
        foreach (var mesh in drawSet)
        {
            mesh.PrepareTextureResources();
        }
        if (VulkanGlobalMaterialTextures.CompleteFrameUsageAndCompactIfNeeded())
        {
            foreach (var mesh in drawSet)
            {
                mesh.PrepareTextureResources();
            }
        }

        // Count the unique material shapes among subsets selected for rendering.
        var usedMaterials =
            new Dictionary<IwMaterialDefinition, HashSet<(ulong BindingIdentity, uint MaskWhenIncomplete)>>(
                ReferenceEqualityComparer.Instance);
        foreach (var mesh in drawSet)
        {
            foreach (var subset in mesh.Subsets)
            {
                // Only visible subsets that were given a layer and have at least one index are
                // counted.
                if (!subset.Visible || subset.LayerIndexForDrawing < 0 || subset.EndIndex <= subset.StartIndex)
                {
                    continue;
                }
                // Only the four material-capable effects take part in the count.
                if (subset.Effect != BuiltInVulkanEffects.OrenNayerMaterials
                    && subset.Effect != BuiltInVulkanEffects.OrenNayerMaterialsTransparent
                    && subset.Effect != BuiltInVulkanEffects.HDRI
                    && subset.Effect != BuiltInVulkanEffects.Phong)
                {
                    continue;
                }

                IwMaterialDefinition? material = subset.MaterialInstance?.BaseMaterial?.MaterialDef;
                // Materials that need no extended record are not counted.
                if (material is null || !VulkanMaterialsBuffer.NeedsExtendedMaterial(material))
                {
                    continue;
                }

                // With the global texture array, the test is for any texture and the descriptor
                // must be bindless-valid. Otherwise only supported textures count, and the
                // descriptor must be valid in the regular sense.
                bool hasAnyTexture = VulkanGlobalMaterialTextures.IsAvailable
                    ? VulkanMaterialTextureDescriptor.HasAnyTexture(material)
                    : VulkanMaterialTextureDescriptor.HasSupportedTexture(material);
                VulkanMaterialTextureDescriptor? descriptor = hasAnyTexture
                    ? VulkanMaterialTextureDescriptor.GetCached(subset.MaterialInstance!)
                    : null;
                bool descriptorAvailable = hasAnyTexture && (VulkanGlobalMaterialTextures.IsAvailable
                    ? descriptor?.IsBindlessValid == true
                    : descriptor?.IsValid == true);
                // The binding identity is used only with the global array, and the mask is 0 when
                // no descriptor is available, so all untextured uses of a material collapse into
                // one (0, 0) variant.
                ulong bindingIdentity = VulkanGlobalMaterialTextures.IsAvailable && descriptorAvailable
                    ? descriptor!.BindlessBindingIdentity
                    : 0;
                uint mask = descriptorAvailable ? descriptor!.AvailableTextureMask : 0u;
                // Keys compare by reference, so two distinct definitions with equal contents count
                // separately. Example: material M used by three subsets, two untextured and one
                // with identity 7 and mask 3, contributes 2 variants.
                if (!usedMaterials.TryGetValue(material, out var variants))
                {
                    variants = [];
                    usedMaterials.Add(material, variants);
                }
                variants.Add((bindingIdentity, mask));
            }
        }
        // Complete live material usage, then compact once if needed.
        if (VulkanMaterialsBuffer.CompleteFrameUsageAndCompactIfNeeded(checked((uint)usedMaterials.Sum(entry => entry.Value.Count))))
        {
            foreach (var mesh in drawSet)
            {
                mesh.PrepareTextureResources();
            }
        }
    }

    /// <summary>
    /// Records the scene into one command buffer. It refreshes camera, highlight, palette, HDRI,
    /// section and world-up data, uploads the camera block, binds the global set at 0 and the dummy
    /// texture set at 3, then draws layers 0 to 3 in order. A missing global set or pipeline layout
    /// ends recording after the upload and is reported as a diagnostics stage.
    /// </summary>
    public static unsafe void OnRender(Silk.NET.Vulkan.CommandBuffer commandBuffer,
        string diagnosticPass = "scene")
    {
        using var diagnostics = VulkanOverlayDiagnostics.BeginPass(
            diagnosticPass, commandBuffer, Graphics.Vulkan._swapchainExtent);
        // Element 5 of the column-major projection is the Y scale. Negating it on a copy flips
        // clip-space Y for Vulkan without changing the shared source matrix.
        float[] proj = new float[16];
        Array.Copy(GLSLShader.ProjectionMatrixFloat, proj, 16);
        proj[5] = -proj[5];

        SetViewMatrix(GLSLShader.ViewMatrixFloat);
        SetProjectionMatrix(proj);
        SetHoverHighColors(Graphics.HoverColor, Graphics.ObjectHilightColor, Graphics.SubObjectHilightColor, Graphics.HoverHilightColor);
        SetColorPalatte(GlobalCore.UICallback.GetColorPalatte());
        SetHdriShaderParameters(HDRIPipeline.Instance?.HdriImage);
        if (Graphics.HasActiveSection)
        {
            SetSectionPlanes(Graphics.ActiveSectionDescription, Graphics.ActiveSectionPlacement);
        }
        else
        {
            ClearSectionPlanes();
        }

        // Floats 588–590 get the up vector and 591 the normalized axis index.
        int worldUpAxis = ViewportGroundGeometry.NormalizeUpAxis(Graphics.WorldUpAxis);
        var up = ViewportGroundGeometry.UpVector(worldUpAxis);
        SharedCamreaData[WorldUpFloat + 0] = up.X;
        SharedCamreaData[WorldUpFloat + 1] = up.Y;
        SharedCamreaData[WorldUpFloat + 2] = up.Z;
        SharedCamreaData[WorldUpFloat + 3] = worldUpAxis;

        // The upload happens before the bind checks, so the camera buffer is current even when
        // nothing is drawn.
        UpdateViewProjBuffer();

        if (SharedGlobalDescriptorSet is not Silk.NET.Vulkan.DescriptorSet DS)
        {
            VulkanOverlayDiagnostics.Stage("missing-global-descriptor");
            return;
        }

        if (SharedPipelineLayout is not Silk.NET.Vulkan.PipelineLayout PL)
        {
            VulkanOverlayDiagnostics.Stage("missing-pipeline-layout");
            return;
        }

        // Bind the set(s) for this frame

        Silk.NET.Vulkan.DescriptorSet* pDS = stackalloc Silk.NET.Vulkan.DescriptorSet[] { DS };
        Graphics.Vulkan._vk.CmdBindDescriptorSets(
            commandBuffer,
            Silk.NET.Vulkan.PipelineBindPoint.Graphics,
            PL,
            0,
            1,
            pDS,
            0, null
        );

        // Set 3 gets the dummy material textures. If that set does not exist, the call returns
        // false and drawing continues without it.
        BindDummyTextureSet(commandBuffer);

        // Layer numbers match LayerIndexForDrawing from AddDrawableToPipelines: 0 opaque, 1
        // transparency, 2 no z-buffer, 3 gizmo.
        for (int LAble = 0; LAble < 4; LAble++)
        {
            VulkanOverlayDiagnostics.Stage($"layer-{LAble}");
            if (LAble > 1)
            {
                // No depth clear is recorded before the later layers.
                VulkanOverlayDiagnostics.DepthClearSkipped();
            }
            foreach (var pipeline in Pipelines)
            {
                // The background and section-cap pipelines are left out of the per-layer loop.
                // Section caps are drawn once, straight after the layer-0 pipelines.
                if (!ReferenceEquals(pipeline, BackgroundPipeline.Instance) &&
                    pipeline is not SectionCapPipeline)
                {
                    pipeline?.OnRender(commandBuffer, LAble);
                }
            }
            if (LAble == 0)
            {
                SectionCapPipeline.Instance?.DrawSectionCaps(commandBuffer);
            }
            // Normal lines are drawn after the transparency layer, only in the scene pass and only
            // when requested. GetSceneDrawables compacts the layers again here.
            if (LAble == 1
                && diagnosticPass == "scene"
                && _vertexNormalLinesRequested)
            {
                VertexNormalLinesPipeline.Instance?.DrawSceneNormals(commandBuffer, GetSceneDrawables());
            }
        }
        // The diagnostics scope is marked finished only when the layer loop ran. An early return
        // leaves it incomplete.
        if (diagnostics is { } pass)
        {
            pass.Completed = true;
            pass.Stage = "recorded";
        }
    }

    /// <summary>
    /// Disposes each pipeline but leaves it in the table.
    /// </summary>
    public static void DisposeOfAllPipelines()
    {
        foreach (var p in Pipelines) { p?.Dispose(); }
    }

    /// <summary>
    /// Tears down all shared state in dependency order. It waits for the GPU, bumps the epoch and
    /// drops cached sets, then destroys the pipeline layout, the global pool with its set, the
    /// materials and clipper buffers, the set layouts with their pools, the dummy texture, the
    /// samplers and finally the camera buffer. Every field ends null or default, so the Ensure
    /// methods rebuild it.
    /// </summary>
    public static unsafe void DeleteSharedVulkanResources()
    {
        // Wait for the GPU before destroying shared resources.
        Graphics.Vulkan?.WaitForGpuIdle();
        // Bumping the epoch first invalidates every per-mesh info stamped with the old value, so
        // the Ensure methods replace those infos instead of reusing them once their pools are
        // gone.
        SharedDescriptorEpoch++;
        ClearCachedDescriptorSets();

        // The dummy set lives in a texture pool destroyed below, so only its handle is forgotten
        // here.
        DummyTextureDescriptorSet = default;
        DummyTextureDescriptorPool = null;
        VulkanGlobalMaterialTextures.Reset();
        // 1) Pipeline layout (depends on set layouts)
        if (SharedPipelineLayout is not null)
        {
            Graphics.Vulkan._vk.DestroyPipelineLayout(Graphics.Vulkan._device, SharedPipelineLayout.Value, null);
            SharedPipelineLayout = null;
        }

        // 2) Global descriptor pool and sets.
        if (SharedGlobalDescriptorPool is not null)
        {
            Graphics.Vulkan._vk.DestroyDescriptorPool(Graphics.Vulkan._device, SharedGlobalDescriptorPool.Value, null);
            SharedGlobalDescriptorPool = null;
            SharedGlobalDescriptorSet = null;  // freed with pool
        }

        VulkanMaterialsBuffer.Destroy();
        VulkanVolumeClippers.Destroy();
        // 3) Set layouts (now unreferenced by layout/pool)
        if (SharedGlobalDescriptorSetLayout is not null)
        {
            Graphics.Vulkan._vk.DestroyDescriptorSetLayout(Graphics.Vulkan._device, SharedGlobalDescriptorSetLayout.Value, null);
            SharedGlobalDescriptorSetLayout = null;
        }

        // Per-pipeline descriptor pool, set, and set layout.
        if (SharedPerPipelineDescriptorPool is not null)
        {
            Graphics.Vulkan._vk.DestroyDescriptorPool(Graphics.Vulkan._device, SharedPerPipelineDescriptorPool.Value, null);
            SharedPerPipelineDescriptorPool = null;
            SharedPerPipelineDescriptorSet = null;  // freed with pool
        }
        if (SharedPerPipelineDescriptorSetLayout is not null)
        {
            Graphics.Vulkan._vk.DestroyDescriptorSetLayout(Graphics.Vulkan._device, SharedPerPipelineDescriptorSetLayout.Value, null);
            SharedPerPipelineDescriptorSetLayout = null;
        }

        if (SharedTextureDescriptorPools.Size > 0)
        {
            foreach (var p in SharedTextureDescriptorPools)
            {
                if (p.HasValue)
                    Graphics.Vulkan._vk.DestroyDescriptorPool(Graphics.Vulkan._device, p!.Value, null);
            }
            // ReSet empties the list, after which IsPoolAlive rejects any pool handle cached
            // earlier.
            SharedTextureDescriptorPools.ReSet();
        }
        if (SharedTextureDescriptorSetLayout is not null)
        {
            Graphics.Vulkan._vk.DestroyDescriptorSetLayout(Graphics.Vulkan._device, SharedTextureDescriptorSetLayout.Value, null);
            SharedTextureDescriptorSetLayout = null;
        }

        if (SharedMeshFlagsDescriptorPools.Size > 0)
        {
            foreach (var p in SharedMeshFlagsDescriptorPools)
            {
                if (p.HasValue)
                    Graphics.Vulkan._vk.DestroyDescriptorPool(Graphics.Vulkan._device, p!.Value, null);
            }
            SharedMeshFlagsDescriptorPools.ReSet();
        }
        if (SharedMeshFlagsDescriptorSetLayout is not null)
        {
            Graphics.Vulkan._vk.DestroyDescriptorSetLayout(Graphics.Vulkan._device, SharedMeshFlagsDescriptorSetLayout.Value, null);
            SharedMeshFlagsDescriptorSetLayout = null;
        }

        if (SharedPrimitiveRecordsDescriptorPools.Size > 0)
        {
            foreach (var p in SharedPrimitiveRecordsDescriptorPools)
            {
                if (p.HasValue)
                    Graphics.Vulkan._vk.DestroyDescriptorPool(Graphics.Vulkan._device, p!.Value, null);
            }
            SharedPrimitiveRecordsDescriptorPools.ReSet();
        }
        if (SharedPrimitiveRecordsDescriptorSetLayout is not null)
        {
            Graphics.Vulkan._vk.DestroyDescriptorSetLayout(Graphics.Vulkan._device, SharedPrimitiveRecordsDescriptorSetLayout.Value, null);
            SharedPrimitiveRecordsDescriptorSetLayout = null;
        }

        // 4) Samplers and dummy texture for per-pipeline set
        DummySampledTexture?.Dispose();
        DummySampledTexture = null;
        DummyTextureDescriptorSet = default;
        DummyTextureDescriptorPool = null;
        SharedPerPipelineSetHasImages = false;
        if (SharedPerPipelineHdriSampler is not null)
        {
            Graphics.Vulkan._vk.DestroySampler(Graphics.Vulkan._device, SharedPerPipelineHdriSampler.Value, null);
            SharedPerPipelineHdriSampler = null;
        }
        if (SharedPerPipelineTextSampler is not null)
        {
            Graphics.Vulkan._vk.DestroySampler(Graphics.Vulkan._device, SharedPerPipelineTextSampler.Value, null);
            SharedPerPipelineTextSampler = null;
        }
        // 5) Buffers (e.g. camera/view-proj)
        if (ViewProjBufferInfo is not null)
        {
            Graphics.Vulkan.DeleteBuffer(ViewProjBufferInfo);
            ViewProjBufferInfo = null;
        }
    }

    /// <summary>
    /// Creates a host-visible storage buffer of primitiveCount × 4 bytes (1000 primitives → 4000
    /// bytes) and uploads initialFlags. It then takes a set from the flags cache or the newest
    /// flags pool, growing the pool list on exhaustion, and points binding 0 at the whole buffer.
    /// The result carries the current epoch and the pool the set actually came from.
    /// </summary>
    public static unsafe MeshFlagsBufferInfo CreateMeshFlagsBufferInfo(uint primitiveCount, uint[] initialFlags)
    {
        var vk = Graphics.Vulkan._vk;
        var dev = Graphics.Vulkan._device;
        var physicalDevice = Graphics.Vulkan._physicalDevice;
        Silk.NET.Vulkan.DescriptorPool newPool = default;

        MeshFlagsBufferInfo result = new MeshFlagsBufferInfo();
        result.FlagsSizeBytes = primitiveCount * sizeof(uint);

        Graphics.Vulkan.CreateHostVisibleBuffer(
            result.FlagsSizeBytes,
            BufferUsageFlags.StorageBufferBit,
            out result.FlagsBuffer,
            out result.Allocation);

        Graphics.Vulkan.UploadData<uint>(
            result.Allocation,
            result.FlagsBuffer,
            initialFlags);

        // Throws if EnsurePerMeshFlagsDescriptorSetLayout has not run or its pools were destroyed.
        if (SharedMeshFlagsDescriptorSetLayout is not Silk.NET.Vulkan.DescriptorSetLayout layout
            || SharedMeshFlagsDescriptorPools.Size == 0
            || SharedMeshFlagsDescriptorPools.LastElement is not Silk.NET.Vulkan.DescriptorPool currentPool)
        {
            throw new System.InvalidOperationException(
                "Mesh-flags descriptors cannot be created before their shared resources are initialized.");
        }

        Silk.NET.Vulkan.DescriptorSetLayout* setLayouts = stackalloc Silk.NET.Vulkan.DescriptorSetLayout[] { layout };
        Silk.NET.Vulkan.Result res = Result.Success;
        Silk.NET.Vulkan.DescriptorSetAllocateInfo descAI = new Silk.NET.Vulkan.DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = currentPool,
            DescriptorSetCount = 1,
            PSetLayouts = setLayouts
        };

        // A cached set skips allocation and leaves res at Success. descAI.DescriptorPool is
        // updated so the pool recorded at the end is the cached set's pool.
        if (TryTakeCachedDescriptorSet(
                VulkanBackend.DescriptorCacheKind.MeshFlags,
                out result.DescriptorSet,
                out var cachedPool))
        {
            result.DescriptorPool = cachedPool;
            descAI.DescriptorPool = cachedPool;
        }
        else
        {
            VulkanFrameCallCounters.NoteAllocateDescriptorSets();
            res = vk.AllocateDescriptorSets(dev, &descAI, out result.DescriptorSet);
        }

        if (res != Silk.NET.Vulkan.Result.Success)
        {
            if (res == Silk.NET.Vulkan.Result.ErrorOutOfPoolMemory || res == Silk.NET.Vulkan.Result.ErrorFragmentedPool)
            {
                // New flags pools hold 2000 sets, ten times the first pool created by
                // EnsureSharedVulkanResources.
                Silk.NET.Vulkan.DescriptorPoolSize sizes = new Silk.NET.Vulkan.DescriptorPoolSize { Type = Silk.NET.Vulkan.DescriptorType.StorageBuffer, DescriptorCount = 2000u };
                Silk.NET.Vulkan.DescriptorPoolCreateInfo poolInfo = new Silk.NET.Vulkan.DescriptorPoolCreateInfo
                {
                    SType = StructureType.DescriptorPoolCreateInfo,
                    MaxSets = 2000u,
                    PoolSizeCount = 1,
                    PPoolSizes = &sizes,
                    Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit
                };

                Graphics.Vulkan._vk.CreateDescriptorPool(Graphics.Vulkan._device, &poolInfo, null, out newPool);
                SharedMeshFlagsDescriptorPools.Add(newPool);
                descAI.DescriptorPool = newPool;

                VulkanFrameCallCounters.NoteAllocateDescriptorSets();
                res = vk.AllocateDescriptorSets(dev, &descAI, out result.DescriptorSet);
                if (res != Silk.NET.Vulkan.Result.Success)
                    throw new System.Exception($"Failed to allocate mesh flags descriptor set from new pool: {res}");
            }
            else
            {
                throw new System.Exception($"Failed to allocate mesh flags descriptor set: {res}");
            }
        }

        Silk.NET.Vulkan.DescriptorBufferInfo dbi = new Silk.NET.Vulkan.DescriptorBufferInfo
        {
            Buffer = result.FlagsBuffer,
            Offset = 0,
            Range = result.FlagsSizeBytes
        };

        Silk.NET.Vulkan.WriteDescriptorSet write = new Silk.NET.Vulkan.WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = result.DescriptorSet,
            DstBinding = 0,
            DstArrayElement = 0,
            DescriptorCount = 1,
            DescriptorType = Silk.NET.Vulkan.DescriptorType.StorageBuffer,
            PBufferInfo = &dbi
        };

        // The rewrite is needed for cached sets too, since they still point at the buffer of their
        // previous owner.
        vk.UpdateDescriptorSets(dev, 1, &write, 0, null);
        result.DescriptorPool = descAI.DescriptorPool;
        result.DescriptorEpoch = SharedDescriptorEpoch;

        return result;
    }

    /// <summary>
    /// Reuses a buffer only while it can hold the flags (grow-only). An existing buffer is kept
    /// when it has at least primitiveCount × 4 bytes and passes IsMeshFlagsDescriptorValid, and
    /// then only the first primitiveCount flags are uploaded; e.g. a 4000-byte buffer serves 500
    /// primitives needing 2000 bytes. Otherwise the old info goes to deferred deletion and a new
    /// one is created.
    /// </summary>
    public static MeshFlagsBufferInfo EnsureMeshFlagsBufferInfo(
        MeshFlagsBufferInfo? existing,
        uint primitiveCount,
        uint[] initialFlags)
    {
        ulong requiredSize = primitiveCount * sizeof(uint);

        if (existing is MeshFlagsBufferInfo current
            && current.FlagsSizeBytes >= requiredSize
            && IsMeshFlagsDescriptorValid(current))
        {
            Graphics.Vulkan.UploadData<uint>(
                current.Allocation,
                current.FlagsBuffer,
                initialFlags.AsSpan(0, (int)primitiveCount));
            return current;
        }

        if (existing is MeshFlagsBufferInfo stale)
        {
            Graphics.Vulkan.DeferDeleteSSBOBuffer(stale);
        }

        return CreateMeshFlagsBufferInfo(primitiveCount, initialFlags);
    }

    /// <summary>
    /// Follows the same flow as the flags buffer, for primitive records. An empty span throws
    /// ArgumentException, and the buffer is sized Length × sizeof(PrimitiveRecord). A cached or
    /// newly allocated set, taken from a new 200-set pool on exhaustion, is pointed at the whole
    /// buffer and stamped with the current epoch.
    /// </summary>
    public static unsafe PrimitiveRecordBufferInfo CreatePrimitiveRecordBufferInfo(
        ReadOnlySpan<PrimitiveRecord> records)
    {
        if (records.IsEmpty)
        {
            throw new ArgumentException("Primitive-record buffers require at least one record.", nameof(records));
        }

        var vk = Graphics.Vulkan._vk;
        var dev = Graphics.Vulkan._device;
        PrimitiveRecordBufferInfo result = new()
        {
            SizeBytes = (ulong)(records.Length * sizeof(PrimitiveRecord))
        };
        Graphics.Vulkan.CreateHostVisibleBuffer(
            result.SizeBytes,
            BufferUsageFlags.StorageBufferBit,
            out result.Buffer,
            out result.Allocation);
        Graphics.Vulkan.UploadData(result.Allocation, result.Buffer, records);

        // Value on a null nullable throws InvalidOperationException, so this requires
        // EnsurePerMeshPrimitiveRecordsDescriptorSetLayout to have run first.
        var setLayout = SharedPrimitiveRecordsDescriptorSetLayout!.Value;
        var layouts = &setLayout;
        Silk.NET.Vulkan.DescriptorSetAllocateInfo allocateInfo = new()
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = SharedPrimitiveRecordsDescriptorPools.LastElement!.Value,
            DescriptorSetCount = 1,
            PSetLayouts = layouts
        };
        Silk.NET.Vulkan.Result res = Silk.NET.Vulkan.Result.Success;
        if (TryTakeCachedDescriptorSet(
                VulkanBackend.DescriptorCacheKind.PrimitiveRecords,
                out result.DescriptorSet,
                out var cachedPool))
        {
            result.DescriptorPool = cachedPool;
            allocateInfo.DescriptorPool = cachedPool;
        }
        else
        {
            VulkanFrameCallCounters.NoteAllocateDescriptorSets();
            res = vk.AllocateDescriptorSets(dev, &allocateInfo, out result.DescriptorSet);
        }
        // A cached set leaves res at Success, so this branch runs only after a failed allocation.
        if (res == Silk.NET.Vulkan.Result.ErrorOutOfPoolMemory || res == Silk.NET.Vulkan.Result.ErrorFragmentedPool)
        {
            Silk.NET.Vulkan.DescriptorPoolSize poolSize = new()
            {
                Type = DescriptorType.StorageBuffer,
                DescriptorCount = 200
            };
            Silk.NET.Vulkan.DescriptorPoolCreateInfo poolCreateInfo = new()
            {
                SType = StructureType.DescriptorPoolCreateInfo,
                MaxSets = 200,
                PoolSizeCount = 1,
                PPoolSizes = &poolSize,
                Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit
            };
            var createRes = vk.CreateDescriptorPool(dev, &poolCreateInfo, null, out var newPool);
            if (createRes != Silk.NET.Vulkan.Result.Success)
            {
                throw new Exception($"Failed to create primitive-record descriptor pool: {createRes}");
            }

            SharedPrimitiveRecordsDescriptorPools.Add(newPool);
            allocateInfo.DescriptorPool = newPool;
            VulkanFrameCallCounters.NoteAllocateDescriptorSets();
            res = vk.AllocateDescriptorSets(dev, &allocateInfo, out result.DescriptorSet);
        }

        if (res != Silk.NET.Vulkan.Result.Success)
        {
            throw new Exception($"Failed to allocate primitive-record descriptor set: {res}");
        }
        // Records whichever pool the set came from: the cached one, the newest one or the one just
        // created.
        result.DescriptorPool = allocateInfo.DescriptorPool;

        var bufferInfo = new DescriptorBufferInfo
        {
            Buffer = result.Buffer,
            Offset = 0,
            Range = result.SizeBytes
        };
        var write = new WriteDescriptorSet
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = result.DescriptorSet,
            DstBinding = 0,
            DescriptorCount = 1,
            DescriptorType = DescriptorType.StorageBuffer,
            PBufferInfo = &bufferInfo
        };
        vk.UpdateDescriptorSets(dev, 1, &write, 0, null);
        result.DescriptorEpoch = SharedDescriptorEpoch;
        return result;
    }

    /// <summary>
    /// Keeps the existing buffer when it is large enough and its descriptor is still valid,
    /// re-uploading every record. Otherwise it defers deletion of the old info and creates a new
    /// one.
    /// </summary>
    public static unsafe PrimitiveRecordBufferInfo EnsurePrimitiveRecordBufferInfo(
        PrimitiveRecordBufferInfo? existing,
        ReadOnlySpan<PrimitiveRecord> records)
    {
        ulong requiredSize = (ulong)(records.Length * sizeof(PrimitiveRecord));
        if (existing is PrimitiveRecordBufferInfo current
            && current.SizeBytes >= requiredSize
            && IsPrimitiveRecordDescriptorValid(current))
        {
            Graphics.Vulkan.UploadData(current.Allocation, current.Buffer, records);
            return current;
        }

        if (existing is PrimitiveRecordBufferInfo stale)
        {
            Graphics.Vulkan.DeferDeletePrimitiveRecordBuffer(stale);
        }

        return CreatePrimitiveRecordBufferInfo(records);
    }

    /// <summary>
    /// Waits for the GPU and makes sure shared resources exist. Swapchain resources are deleted for
    /// every pipeline in one pass before any pipeline rebuilds in a second pass.
    /// </summary>
    public static void RecreatePipelinesForShaders()
    {
        Graphics.Vulkan?.WaitForGpuIdle();
        // Ensure shared per-pipeline layout/pool exist and include push constants
        EnsureSharedVulkanResources();

        foreach (var p in Pipelines)
        {
            p?.DeleteSwapchainResources();
        }

        foreach (var p in Pipelines)
        {
            p?.EnsurePipelineResources();
        }
    }

    /// <summary>
    /// Rebuilds the pipeline table with one null slot per BuiltInVulkanEffects value, stores each
    /// known effect's pipeline at the index of its enum value, then creates the shared resources.
    /// The HDRI slot takes the existing singleton instance instead of a new pipeline.
    /// </summary>
    public static void CreateAllPipelines()
    {
        Pipelines.ReSet();
   
        // Slot i belongs to the effect whose value is i, which requires the enum values to run
        // from 0 to count − 1.
        var types = Enum.GetValues(typeof(BuiltInVulkanEffects)).Length;
        for (int i = 0; i < types; i++)
            Pipelines.Add(null);
   

        Pipelines[(int)BuiltInVulkanEffects.OrenNayer] = new OrenNayerPipeline();
        Pipelines[(int)BuiltInVulkanEffects.OrenNayerTransparent] = new OrenNayerTransparentPipeline();
        Pipelines[(int)BuiltInVulkanEffects.OrenNayerMaterials] = new OrenNayerMaterialsPipeline(transparent: false);
        Pipelines[(int)BuiltInVulkanEffects.OrenNayerMaterialsTransparent] = new OrenNayerMaterialsPipeline(transparent: true);
        Pipelines[(int)BuiltInVulkanEffects.HDRI] = HDRIPipeline.Instance;
        Pipelines[(int)BuiltInVulkanEffects.Phong] = new PhongPipeline();
        Pipelines[(int)BuiltInVulkanEffects.Normal] = new NormalPipeline();
        Pipelines[(int)BuiltInVulkanEffects.VertexNormalLines] = new VertexNormalLinesPipeline();
        Pipelines[(int)BuiltInVulkanEffects.Cavity] = new CavityPipeline();
        Pipelines[(int)BuiltInVulkanEffects.CylindricalLine] = new CylindricalLinePipeline();
        Pipelines[(int)BuiltInVulkanEffects.RoundedLine] = new RoundedLinePipeline();
        Pipelines[(int)BuiltInVulkanEffects.RoundedLineOnMesh] = new RoundedLineOnMeshPipeline();
        Pipelines[(int)BuiltInVulkanEffects.FlatPoint] = new FlatPointPipeline();
        Pipelines[(int)BuiltInVulkanEffects.ColoredVertices] = new ColoredVerticesPipeline();
        Pipelines[(int)BuiltInVulkanEffects.Background] = new BackgroundPipeline();
        Pipelines[(int)BuiltInVulkanEffects.Zebra] = new ZebraPipeline();
        Pipelines[(int)BuiltInVulkanEffects.Text] = new TextPipeline();
        Pipelines[(int)BuiltInVulkanEffects.PickingTriangle] = new PickingTrianglePipeline();
        Pipelines[(int)BuiltInVulkanEffects.PickingFlatPoint] = new PickingFlatPointPipeline();
        Pipelines[(int)BuiltInVulkanEffects.PickingRoundedLine] = new PickingRoundedLinePipeline();
        Pipelines[(int)BuiltInVulkanEffects.PickingCylindricalLine] = new PickingCylindricalLinePipeline();

        Pipelines[(int)BuiltInVulkanEffects.Gizmo] = new GizmoPipeline();
        Pipelines[(int)BuiltInVulkanEffects.SectionCap] = new SectionCapPipeline();
        
        // Ensure descriptor sets/layouts and buffers are available before any pipe checks members
        EnsureSharedVulkanResources();
    }


    
    /// <summary>
    /// Creates the camera buffer on first use, then uploads the whole SharedCamreaData array. Does
    /// nothing without a backend.
    /// </summary>
    public static void UpdateViewProjBuffer()
    {
        if (Graphics.Vulkan is null)
            return;

        EnsureViewProjBuffer();

        if (ViewProjBufferInfo is null)
            return;

        Graphics.Vulkan.UploadData<float>(
            ViewProjBufferInfo.Allocation,
            ViewProjBufferInfo.Buffer,
            SharedCamreaData.AsSpan()
        );
    }

    /// <summary>
    /// Allocates 2368 bytes once. The buffer must come back persistently mapped; otherwise an
    /// exception is thrown and the field stays null.
    /// </summary>
    public static void EnsureViewProjBuffer()
    {
        if (ViewProjBufferInfo is not null)
            return;

        Graphics.Vulkan.CreateHostVisibleBuffer(
            (ulong)SharedCameraDataSizeInBytes,
            Silk.NET.Vulkan.BufferUsageFlags.UniformBufferBit,
            out var buffer,
            out var allocation
        );
        if (!allocation.IsMapped)
        {
            throw new InvalidOperationException(
                "Camera UBO must be persistently mapped.");
        }

        ViewProjBufferInfo = new BufferInfo
        {
            Buffer = buffer,
            Allocation = allocation
        };
    }

    /// <summary>
    /// Creates the text sampler, then the HDRI sampler. Both use linear filtering and MaxLod 0,
    /// which limits sampling to mip level 0. The HDRI sampler repeats in U and clamps in V, so it
    /// wraps horizontally only.
    /// </summary>
    public static unsafe void EnsureSharedSamplers()
    {
        if (SharedPerPipelineHdriSampler is not null &&
            SharedPerPipelineTextSampler is not null &&
            SharedPerPipelineHdriSampler is not null &&
            SharedPerPipelineTextSampler is not null)
            return;

        Silk.NET.Vulkan.SamplerCreateInfo hdriSampler = new()
        {
            SType = StructureType.SamplerCreateInfo,
            MagFilter = Filter.Linear,
            MinFilter = Filter.Linear,
            MipmapMode = SamplerMipmapMode.Linear,
            AddressModeU = SamplerAddressMode.Repeat,
            AddressModeV = SamplerAddressMode.ClampToEdge,
            AddressModeW = SamplerAddressMode.Repeat,
            MinLod = 0f,
            MaxLod = 0f
        };

        Silk.NET.Vulkan.SamplerCreateInfo textSampler = new()
        {
            SType = StructureType.SamplerCreateInfo,
            MagFilter = Filter.Linear,
            MinFilter = Filter.Linear,
            MipmapMode = SamplerMipmapMode.Linear,
            AddressModeU = SamplerAddressMode.ClampToEdge,
            AddressModeV = SamplerAddressMode.ClampToEdge,
            AddressModeW = SamplerAddressMode.ClampToEdge,
            MinLod = 0f,
            MaxLod = 0f
        };

        var res = Graphics.Vulkan._vk.CreateSampler(Graphics.Vulkan._device, ref textSampler, null, out var textSamp);
        if (res != Silk.NET.Vulkan.Result.Success)
            throw new Exception($"Failed to create text sampler: {res}");
        SharedPerPipelineTextSampler = textSamp;

        if (Graphics.Vulkan._vk.CreateSampler(Graphics.Vulkan._device, ref hdriSampler, null, out var hdriSamp) != Silk.NET.Vulkan.Result.Success)
            throw new Exception($"Failed to create HDRI sampler: {res}");
        SharedPerPipelineHdriSampler = hdriSamp;
    }

    /// <summary>
    /// Keeps a 1×1 opaque black RGBA texture ready for sampling. Does nothing while a frame
    /// records. A present but unready texture is disposed and recreated, and a result that is still
    /// not ready is disposed, so the field reads null.
    /// </summary>
    public static void EnsureDummySampledTexture()
    {
        if (DummySampledTexture is not null && DummySampledTexture.IsSampledReady)
            return;
        // No texture upload while a frame is being recorded.
        if (Graphics.Vulkan?.IsFrameRecording == true)
            return;

        DummySampledTexture?.Dispose();
        DummySampledTexture = null;
        if (Graphics.Vulkan is null || Graphics.Vulkan._commandPool.Handle == 0)
            return;

        DummySampledTexture = Graphics.Vulkan.CreateTexture([0, 0, 0, 255], 1, 1, hasAlpha: false);
        if (DummySampledTexture is not null && !DummySampledTexture.IsSampledReady)
        {
            DummySampledTexture.Dispose();
            DummySampledTexture = null;
        }
    }

    /// <summary>
    /// Writes the dummy texture, paired with the HDRI sampler, into both bindings 0 and 1 of the
    /// per-pipeline set. If any piece is missing, the flag is cleared and nothing is written.
    /// </summary>
    public static unsafe void BindDummyImagesToSharedPerPipelineSet()
    {
        if (SharedPerPipelineDescriptorSet is not Silk.NET.Vulkan.DescriptorSet set)
            return;

        EnsureSharedSamplers();
        EnsureDummySampledTexture();

        if (SharedPerPipelineHdriSampler is not Silk.NET.Vulkan.Sampler sampler ||
            DummySampledTexture is null ||
            !DummySampledTexture.IsSampledReady)
        {
            SharedPerPipelineSetHasImages = false;
            return;
        }

        Silk.NET.Vulkan.DescriptorImageInfo dummyImageInfo = new()
        {
            Sampler = sampler,
            ImageView = DummySampledTexture.View,
            ImageLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal
        };

        Silk.NET.Vulkan.WriteDescriptorSet* writes =
            stackalloc Silk.NET.Vulkan.WriteDescriptorSet[2];
        for (uint i = 0; i < 2; i++)
        {
            writes[i] = new Silk.NET.Vulkan.WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = i,
                DescriptorCount = 1,
                DescriptorType = Silk.NET.Vulkan.DescriptorType.CombinedImageSampler,
                PImageInfo = &dummyImageInfo
            };
        }

        Graphics.Vulkan._vk.UpdateDescriptorSets(
            Graphics.Vulkan._device,
            2,
            writes,
            0,
            null);
        SharedPerPipelineSetHasImages = true;
    }

    /// <summary>
    /// Binds the dummy material set at set index 3 under the shared layout. Creation is attempted
    /// only outside frame recording. Returns false when the set or the layout is missing.
    /// </summary>
    public static unsafe bool BindDummyTextureSet(Silk.NET.Vulkan.CommandBuffer commandBuffer)
    {
        if (Graphics.Vulkan?.IsFrameRecording != true)
        {
            EnsureDummyTextureDescriptorSet();
        }
        if (DummyTextureDescriptorSet.Handle == 0
            || SharedPipelineLayout is not Silk.NET.Vulkan.PipelineLayout layout)
        {
            return false;
        }

        Silk.NET.Vulkan.DescriptorSet* descriptorSet =
            stackalloc Silk.NET.Vulkan.DescriptorSet[] { DummyTextureDescriptorSet };
        Graphics.Vulkan._vk.CmdBindDescriptorSets(
            commandBuffer,
            Silk.NET.Vulkan.PipelineBindPoint.Graphics,
            layout,
            3,
            1,
            descriptorSet,
            0,
            null);
        return true;
    }

    /// <summary>
    /// Notes that the shared per-pipeline set already holds real images.
    /// </summary>
    public static void MarkSharedPerPipelineSetHasImages()
    {
        SharedPerPipelineSetHasImages = true;
    }

    /// <summary>
    /// Allocates the set bound at set 3 for draws without their own material textures: every one
    /// of its 14 samplers reads the dummy texture. Nothing happens while a frame records.
    /// </summary>
    public static unsafe void EnsureDummyTextureDescriptorSet()
    {
        // A nonzero handle means the set is done. DeleteSharedVulkanResources resets the handle,
        // so this runs again after a rebuild.
        if (DummyTextureDescriptorSet.Handle != 0 || Graphics.Vulkan is null || Graphics.Vulkan.IsFrameRecording)
            return;

        EnsureSharedSamplers();
        EnsureDummySampledTexture();
        // The set comes from TryAllocateTextureDescriptorSet, so it may be a recycled one or come
        // from a newly appended pool.
        if (SharedPerPipelineHdriSampler is not Silk.NET.Vulkan.Sampler sampler ||
            DummySampledTexture is null ||
            !DummySampledTexture.IsSampledReady ||
            !TryAllocateTextureDescriptorSet(out var set, out var pool))
            return;

        // Must match the 14 bindings of the per-mesh texture layout created in
        // EnsurePerMeshTextureDescriptorSetLayout.
        const int TextureBindingCount = 14;
        Silk.NET.Vulkan.DescriptorImageInfo imageInfo = new()
        {
            Sampler = sampler,
            ImageView = DummySampledTexture.View,
            ImageLayout = Silk.NET.Vulkan.ImageLayout.ShaderReadOnlyOptimal
        };
        Silk.NET.Vulkan.WriteDescriptorSet* writes = stackalloc Silk.NET.Vulkan.WriteDescriptorSet[TextureBindingCount];
        for (uint i = 0; i < TextureBindingCount; i++)
        {
            writes[i] = new Silk.NET.Vulkan.WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = i,
                DescriptorCount = 1,
                DescriptorType = DescriptorType.CombinedImageSampler,
                PImageInfo = &imageInfo
            };
        }
        Graphics.Vulkan._vk.UpdateDescriptorSets(Graphics.Vulkan._device, TextureBindingCount, writes, 0, null);
        DummyTextureDescriptorSet = set;
        DummyTextureDescriptorPool = pool;
    }

    /// <summary>
    /// Creates set 0, shared by every pipeline: 0 camera UBO, 1 material records, 2 the global
    /// material texture array (bindless where the device allows it), 3 viewport AO, 4 viewport
    /// shadows, 5 shadow controls, 6 volume clippers. Bindings 3, 4 and 6 are written each frame by
    /// their owners.
    /// </summary>
    public static unsafe void EnsureSharedGlobalDescriptorSet()
    {
        if (SharedGlobalDescriptorSetLayout is not null)
            return;

        var backend = Graphics.Vulkan;
        bool bindless = backend.SupportsBindlessMaterialTextures;
        // At least one descriptor, so binding 2 stays valid on a device reporting 0 bindless
        // textures.
        uint textureCount = Math.Max(1u, backend.MaxBindlessMaterialTextures);
        const ShaderStageFlags Stages = ShaderStageFlags.AllGraphics;

        // Binding types by index: 0 and 5 are uniform buffers, 2 is the texture array of
        // textureCount samplers, and 1, 3, 4 and 6 are storage buffers.
        Silk.NET.Vulkan.DescriptorSetLayoutBinding* bindings = stackalloc Silk.NET.Vulkan.DescriptorSetLayoutBinding[7];
        Silk.NET.Vulkan.DescriptorBindingFlags* bindingFlags = stackalloc Silk.NET.Vulkan.DescriptorBindingFlags[7];
        for (uint i = 0; i < 7; i++)
        {
            bindings[i] = new Silk.NET.Vulkan.DescriptorSetLayoutBinding
            {
                Binding = i,
                DescriptorCount = i == 2 ? textureCount : 1,
                DescriptorType = i switch
                {
                    0 or 5 => DescriptorType.UniformBuffer,
                    2 => DescriptorType.CombinedImageSampler,
                    _ => DescriptorType.StorageBuffer
                },
                StageFlags = Stages
            };
            // Only binding 2 gets the partially-bound and update-after-bind flags, and only with
            // bindless support. In that case the layout and pool also need their update-after-bind
            // flags below.
            bindingFlags[i] = i == 2 && bindless
                ? DescriptorBindingFlags.PartiallyBoundBit |
                  DescriptorBindingFlags.UpdateAfterBindBit |
                  DescriptorBindingFlags.UpdateUnusedWhilePendingBit
                : 0;
        }
        Silk.NET.Vulkan.DescriptorSetLayoutBindingFlagsCreateInfo flagsInfo = new()
        {
            SType = StructureType.DescriptorSetLayoutBindingFlagsCreateInfo,
            BindingCount = 7,
            PBindingFlags = bindingFlags
        };
        Silk.NET.Vulkan.DescriptorSetLayoutCreateInfo layoutInfo = new()
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            PNext = &flagsInfo,
            Flags = bindless ? DescriptorSetLayoutCreateFlags.UpdateAfterBindPoolBit : 0,
            BindingCount = 7,
            PBindings = bindings
        };
        var res = backend._vk.CreateDescriptorSetLayout(backend._device, ref layoutInfo, null, out Silk.NET.Vulkan.DescriptorSetLayout setLayout);
        if (res != Silk.NET.Vulkan.Result.Success)
            throw new Exception($"Failed to create global descriptor set layout: {res}");
        SharedGlobalDescriptorSetLayout = setLayout;

        // Pool sizes match the layout exactly: 2 uniform buffers (bindings 0 and 5), 4 storage
        // buffers (1, 3, 4, 6) and textureCount samplers, for a single set.
        Silk.NET.Vulkan.DescriptorPoolSize* poolSizes = stackalloc Silk.NET.Vulkan.DescriptorPoolSize[]
        {
            new() { Type = DescriptorType.UniformBuffer, DescriptorCount = 2 },
            new() { Type = DescriptorType.StorageBuffer, DescriptorCount = 4 },
            new() { Type = DescriptorType.CombinedImageSampler, DescriptorCount = textureCount }
        };
        Silk.NET.Vulkan.DescriptorPoolCreateInfo poolInfo = new()
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            Flags = bindless ? DescriptorPoolCreateFlags.UpdateAfterBindBit : 0,
            MaxSets = 1,
            PoolSizeCount = 3,
            PPoolSizes = poolSizes
        };
        res = backend._vk.CreateDescriptorPool(backend._device, ref poolInfo, null, out var pool);
        if (res != Silk.NET.Vulkan.Result.Success)
            throw new Exception($"Failed to create global descriptor pool: {res}");
        SharedGlobalDescriptorPool = pool;

        Silk.NET.Vulkan.DescriptorSetAllocateInfo allocateInfo = new()
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = pool,
            DescriptorSetCount = 1,
            PSetLayouts = &setLayout
        };
        res = backend._vk.AllocateDescriptorSets(backend._device, ref allocateInfo, out var set);
        if (res != Silk.NET.Vulkan.Result.Success)
            throw new Exception($"Failed to allocate global descriptor set: {res}");
        SharedGlobalDescriptorSet = set;

        // Precondition: the camera buffer and the materials buffer must already exist.
        // EnsureSharedVulkanResources provides this through its call order.
        BufferInfo camera = ViewProjBufferInfo
            ?? throw new InvalidOperationException("The camera buffer must exist before the global descriptor set.");
        BufferInfo controls = backend.RequireViewportShadowControls();
        Silk.NET.Vulkan.DescriptorBufferInfo* infos = stackalloc Silk.NET.Vulkan.DescriptorBufferInfo[]
        {
            new() { Buffer = camera.Buffer, Offset = 0, Range = (ulong)SharedCameraDataSizeInBytes },
            new() { Buffer = VulkanMaterialsBuffer.RequireBufferInfo().Buffer, Offset = 0, Range = WholeSize },
            new() { Buffer = controls.Buffer, Offset = 0, Range = WholeSize }
        };
        // Only bindings 0, 1 and 5 are written here. Binding 1 is a storage buffer; the other two
        // are uniform buffers.
        uint* targets = stackalloc uint[] { 0, 1, 5 };
        Silk.NET.Vulkan.WriteDescriptorSet* writes = stackalloc Silk.NET.Vulkan.WriteDescriptorSet[3];
        for (int i = 0; i < 3; i++)
        {
            writes[i] = new Silk.NET.Vulkan.WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = targets[i],
                DescriptorCount = 1,
                DescriptorType = targets[i] == 1 ? DescriptorType.StorageBuffer : DescriptorType.UniformBuffer,
                PBufferInfo = &infos[i]
            };
        }
        // The global texture array is then initialized only if the dummy texture and HDRI sampler
        // exist. Later calls return at the layout check, so a skipped initialization is not
        // retried until the layout is destroyed.
        backend._vk.UpdateDescriptorSets(backend._device, 3, writes, 0, null);

        // The global texture array starts with every used slot on the dummy texture.
        if (DummySampledTexture is { IsSampledReady: true } dummy && SharedPerPipelineHdriSampler is Silk.NET.Vulkan.Sampler sampler)
            VulkanGlobalMaterialTextures.Initialize(set, textureCount, dummy, sampler);
    }

    /// <summary>
    /// Creates the two-binding fragment layout, a one-set pool and the single set, then fills both
    /// bindings with the dummy image.
    /// </summary>
    public static unsafe void EnsureSharedPerPipelineDescriptorSet()
    {
        if (SharedPerPipelineDescriptorSetLayout is not null)
            return;

        // Layout: two combined image samplers (bindings 0, 1)
        Silk.NET.Vulkan.DescriptorSetLayoutBinding* bindings = stackalloc Silk.NET.Vulkan.DescriptorSetLayoutBinding[2];
        bindings[0] = new Silk.NET.Vulkan.DescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorCount = 1,
            DescriptorType = Silk.NET.Vulkan.DescriptorType.CombinedImageSampler,
            StageFlags = Silk.NET.Vulkan.ShaderStageFlags.FragmentBit
        };
        bindings[1] = new Silk.NET.Vulkan.DescriptorSetLayoutBinding
        {
            Binding = 1,
            DescriptorCount = 1,
            DescriptorType = Silk.NET.Vulkan.DescriptorType.CombinedImageSampler,
            StageFlags = Silk.NET.Vulkan.ShaderStageFlags.FragmentBit
        };

        Silk.NET.Vulkan.DescriptorSetLayoutCreateInfo descLayout = new()
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 2,
            PBindings = bindings
        };
        var res = Graphics.Vulkan._vk.CreateDescriptorSetLayout(Graphics.Vulkan._device, ref descLayout, null, out Silk.NET.Vulkan.DescriptorSetLayout setLayout);
        SharedPerPipelineDescriptorSetLayout = setLayout;
        if (res != Silk.NET.Vulkan.Result.Success)
            throw new Exception($"Failed to create HDRI descriptor set layout: {res}");

        // Pool
        Silk.NET.Vulkan.DescriptorPoolSize poolSize = new()
        {
            Type = Silk.NET.Vulkan.DescriptorType.CombinedImageSampler,
            DescriptorCount = 2
        };
        Silk.NET.Vulkan.DescriptorPoolCreateInfo poolCreateInfo = new()
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            MaxSets = 1,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit
        };
        res = Graphics.Vulkan._vk.CreateDescriptorPool(Graphics.Vulkan._device, ref poolCreateInfo, null, out var pool);
        if (res != Silk.NET.Vulkan.Result.Success)
            throw new Exception($"Failed to create HDRI descriptor pool: {res}");
        SharedPerPipelineDescriptorPool = pool;

        // Allocate once
        Silk.NET.Vulkan.DescriptorSetLayout layout = SharedPerPipelineDescriptorSetLayout!.Value;
        Silk.NET.Vulkan.DescriptorSetAllocateInfo allocInfo = new()
        {
            SType = StructureType.DescriptorSetAllocateInfo,
            DescriptorPool = SharedPerPipelineDescriptorPool!.Value,
            DescriptorSetCount = 1,
            PSetLayouts = &layout
        };

        VulkanFrameCallCounters.NoteAllocateDescriptorSets();
        res = Graphics.Vulkan._vk.AllocateDescriptorSets(Graphics.Vulkan._device, ref allocInfo, out var set);
        if (res != Silk.NET.Vulkan.Result.Success)
            throw new Exception($"Failed to allocate HDRI descriptor set: {res}");
        SharedPerPipelineDescriptorSet = set;

        // Immediately prime with dummy images
        BindDummyImagesToSharedPerPipelineSet();
    }

    /// <summary>
    /// Creates the 14-binding fragment texture layout. Only if the pool list is empty does it also
    /// create a first pool of maxMeshesPerPool sets with 14 samplers each; 200 sets give 2800
    /// descriptors.
    /// </summary>
    public static unsafe void EnsurePerMeshTextureDescriptorSetLayout(
        uint maxMeshesPerPool
    )
    {
        if (SharedTextureDescriptorSetLayout is not null)
        {
            if (SharedTextureDescriptorSetLayout is not null)
                return;
        }

        // One combined image sampler per material texture slot.
        const int TextureBindingCount = 14;
        Silk.NET.Vulkan.DescriptorSetLayoutBinding* bindings =
            stackalloc Silk.NET.Vulkan.DescriptorSetLayoutBinding[TextureBindingCount];
        for ( uint i = 0; i < TextureBindingCount; i++)
        {
            bindings[i] = new Silk.NET.Vulkan.DescriptorSetLayoutBinding
            {
                Binding = i,                 // <-- unique binding
                DescriptorCount = 1,            // <-- per-binding count = 1
                DescriptorType = DescriptorType.CombinedImageSampler,
                StageFlags = ShaderStageFlags.FragmentBit
            };
        }
        Silk.NET.Vulkan.DescriptorSetLayoutCreateInfo layoutInfo = new()
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = TextureBindingCount,
            PBindings = bindings
        };

        var res = Graphics.Vulkan._vk.CreateDescriptorSetLayout(Graphics.Vulkan._device, ref layoutInfo, null, out Silk.NET.Vulkan.DescriptorSetLayout setLayout);
        if (res != Silk.NET.Vulkan.Result.Success)
            throw new Exception($"Failed to create text descriptor set layout: {res}");
        SharedTextureDescriptorSetLayout = setLayout;

        Silk.NET.Vulkan.DescriptorPoolSize poolSize = new()
        {
            Type = DescriptorType.CombinedImageSampler,
            DescriptorCount = maxMeshesPerPool * TextureBindingCount
        };
        Silk.NET.Vulkan.DescriptorPoolCreateInfo poolInfo = new()
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            MaxSets = maxMeshesPerPool,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit
        };
        Silk.NET.Vulkan.DescriptorPool newPool;
        if (SharedTextureDescriptorPools.Size == 0)
        {
            res = Graphics.Vulkan._vk.CreateDescriptorPool(Graphics.Vulkan._device, ref poolInfo, null, out newPool);
            if (res != Silk.NET.Vulkan.Result.Success) throw new Exception($"Failed to create text descriptor pool: {res}");
            SharedTextureDescriptorPools.Add(newPool);
        }
    }

    /// <summary>
    /// Creates the single storage-buffer layout for per-primitive flags, visible to the vertex and
    /// fragment stages, plus a first pool sized to maxMeshesPerPool sets and descriptors.
    /// </summary>
    public static unsafe void EnsurePerMeshFlagsDescriptorSetLayout(uint maxMeshesPerPool)
    {
        if (SharedMeshFlagsDescriptorSetLayout is not null)
        {
            if (SharedMeshFlagsDescriptorSetLayout is not null)
                return;
        }

        // One storage buffer for the per-primitive flags.
        Silk.NET.Vulkan.DescriptorSetLayoutBinding bindings = new()
        {
            Binding = 0,
            DescriptorType = Silk.NET.Vulkan.DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.FragmentBit | ShaderStageFlags.VertexBit
        };

        Silk.NET.Vulkan.DescriptorSetLayoutCreateInfo layoutInfo = new()
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 1,
            PBindings = &bindings
        };

        Graphics.Vulkan._vk.CreateDescriptorSetLayout(Graphics.Vulkan._device, &layoutInfo, null, out var setLayout);
        SharedMeshFlagsDescriptorSetLayout = setLayout;

        // Create the first pool up front
        Silk.NET.Vulkan.DescriptorPoolSize poolSize = new()
        {
            Type = Silk.NET.Vulkan.DescriptorType.StorageBuffer,
            DescriptorCount = maxMeshesPerPool
        };

        Silk.NET.Vulkan.DescriptorPoolCreateInfo poolInfo = new()
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            MaxSets = maxMeshesPerPool,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit
        };

        Silk.NET.Vulkan.DescriptorPool newPool;
        Graphics.Vulkan._vk.CreateDescriptorPool(Graphics.Vulkan._device, &poolInfo, null, out newPool);
        SharedMeshFlagsDescriptorPools.Add(newPool);
    }

    /// <summary>
    /// Creates a vertex-only storage-buffer layout plus a first pool of maxMeshesPerPool sets.
    /// Either failure throws.
    /// </summary>
    public static unsafe void EnsurePerMeshPrimitiveRecordsDescriptorSetLayout(
        uint maxMeshesPerPool)
    {
        if (SharedPrimitiveRecordsDescriptorSetLayout is not null)
        {
            return;
        }

        Silk.NET.Vulkan.DescriptorSetLayoutBinding bindings = new()
        {
            Binding = 0,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            StageFlags = ShaderStageFlags.VertexBit
        };
        Silk.NET.Vulkan.DescriptorSetLayoutCreateInfo layoutInfo = new()
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo,
            BindingCount = 1,
            PBindings = &bindings
        };
        var res = Graphics.Vulkan._vk.CreateDescriptorSetLayout(
            Graphics.Vulkan._device, &layoutInfo, null, out var layout);
        if (res != Silk.NET.Vulkan.Result.Success)
        {
            throw new Exception($"Failed to create primitive-record descriptor set layout: {res}");
        }
        SharedPrimitiveRecordsDescriptorSetLayout = layout;

        Silk.NET.Vulkan.DescriptorPoolSize poolSize = new()
        {
            Type = DescriptorType.StorageBuffer,
            DescriptorCount = maxMeshesPerPool
        };
        Silk.NET.Vulkan.DescriptorPoolCreateInfo poolInfo = new()
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            MaxSets = maxMeshesPerPool,
            PoolSizeCount = 1,
            PPoolSizes = &poolSize,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit
        };
        res = Graphics.Vulkan._vk.CreateDescriptorPool(
            Graphics.Vulkan._device, &poolInfo, null, out var pool);
        if (res != Silk.NET.Vulkan.Result.Success)
        {
            throw new Exception($"Failed to create primitive-record descriptor pool: {res}");
        }
        SharedPrimitiveRecordsDescriptorPools.Add(pool);
    }

    /// <summary>
    /// Points binding 3 of the global set at the AO buffer. Does nothing before the global set
    /// exists. A zero buffer handle or a size below 16 bytes throws ArgumentException.
    /// </summary>
    internal static unsafe void UpdateViewportAoDescriptor(BufferInfo buffer, ulong size)
    {
        if (SharedGlobalDescriptorSet is not Silk.NET.Vulkan.DescriptorSet descriptorSet)
        {
            return;
        }
        if (buffer.Buffer.Handle == 0 || size < 16)
        {
            throw new ArgumentException("Viewport AO requires a valid header buffer.", nameof(buffer));
        }

        Silk.NET.Vulkan.DescriptorBufferInfo info = new()
        {
            Buffer = buffer.Buffer,
            Offset = 0,
            Range = size
        };
        Silk.NET.Vulkan.WriteDescriptorSet write = new()
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = descriptorSet,
            DstBinding = 3,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            PBufferInfo = &info
        };
        Graphics.Vulkan._vk.UpdateDescriptorSets(Graphics.Vulkan._device, 1, &write, 0, null);
    }

    /// <summary>
    /// Applies the same rules as the AO update, but writes binding 4.
    /// </summary>
    internal static unsafe void UpdateViewportShadowDescriptor(BufferInfo buffer, ulong size)
    {
        if (SharedGlobalDescriptorSet is not Silk.NET.Vulkan.DescriptorSet descriptorSet)
        {
            return;
        }
        if (buffer.Buffer.Handle == 0 || size < 16)
        {
            throw new ArgumentException("Viewport shadows require a valid header buffer.", nameof(buffer));
        }

        Silk.NET.Vulkan.DescriptorBufferInfo info = new()
        {
            Buffer = buffer.Buffer,
            Offset = 0,
            Range = size
        };
        Silk.NET.Vulkan.WriteDescriptorSet write = new()
        {
            SType = StructureType.WriteDescriptorSet,
            DstSet = descriptorSet,
            DstBinding = 4,
            DescriptorType = DescriptorType.StorageBuffer,
            DescriptorCount = 1,
            PBufferInfo = &info
        };
        Graphics.Vulkan._vk.UpdateDescriptorSets(Graphics.Vulkan._device, 1, &write, 0, null);
    }

    /// <summary>
    /// Performs setup in dependency order, and each step returns early when its resource already
    /// exists. The camera and materials buffers come before the global set that references them,
    /// the samplers and dummy texture before the sets primed with it, and all five set layouts
    /// before the pipeline layout.
    /// </summary>
    public static unsafe void EnsureSharedVulkanResources()
    {
        // Camera UBO
        EnsureViewProjBuffer();

        // Material storage (giant arrays) must be ready first
        VulkanMaterialsBuffer.EnsureCreated();

        // Shared samplers and per-pipeline image set
        EnsureSharedSamplers();
        EnsureDummySampledTexture();

        // Global set
        EnsureSharedGlobalDescriptorSet();

        // Per-pipeline set: HDRI + Text combined image samplers (bindings 0 and 1)
        // IMPORTANT: this function now allocates the per-pipeline set and primes it with dummy images.
        EnsureSharedPerPipelineDescriptorSet();

        // Per-mesh layouts and their first pools
        EnsurePerMeshFlagsDescriptorSetLayout(200);
        EnsurePerMeshTextureDescriptorSetLayout(200);
        EnsurePerMeshPrimitiveRecordsDescriptorSetLayout(200);

        // Create the dedicated pipeline layout on first use.
        if (SharedPipelineLayout is not null)
        {
            return;
        }

        // Pipeline layout (vertex + fragment push ranges)
        // Global set = 0, per-pipeline set = 1
        Silk.NET.Vulkan.PushConstantRange pcr = new()
        {
            StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
            Offset = 0,
            Size = 128
        };
        // 128 bytes equal the 32 floats staged in _pushModelColorsID.
        Silk.NET.Vulkan.PushConstantRange* pcrs = stackalloc Silk.NET.Vulkan.PushConstantRange[] { pcr };

        // Set indices: 0 global, 1 per-pipeline, 2 mesh flags, 3 material textures, 4 primitive
        // records. BindDummyTextureSet binds at index 3.
        Silk.NET.Vulkan.DescriptorSetLayout* setLayouts = stackalloc Silk.NET.Vulkan.DescriptorSetLayout[5];
        uint setCount = 5;

        if (SharedGlobalDescriptorSetLayout is not null)
        {
            setLayouts[0] = SharedGlobalDescriptorSetLayout.Value;
        }
        if (SharedPerPipelineDescriptorSetLayout is not null)
        {
            setLayouts[1] = SharedPerPipelineDescriptorSetLayout.Value;
        }
        if (SharedMeshFlagsDescriptorSetLayout is not null)
        {
            setLayouts[2] = SharedMeshFlagsDescriptorSetLayout.Value;
        }
        if (SharedTextureDescriptorSetLayout is not null)
        {
            setLayouts[3] = SharedTextureDescriptorSetLayout.Value;
        }
        if (SharedPrimitiveRecordsDescriptorSetLayout is not null)
        {
            setLayouts[4] = SharedPrimitiveRecordsDescriptorSetLayout.Value;
        }

        Silk.NET.Vulkan.PipelineLayoutCreateInfo PipelineLayoutCI = new()
        {
            SType = StructureType.PipelineLayoutCreateInfo,
            SetLayoutCount = setCount,
            PSetLayouts = setLayouts,
            PushConstantRangeCount = 1,
            PPushConstantRanges = pcrs
        };

        var res = Graphics.Vulkan._vk.CreatePipelineLayout(Graphics.Vulkan._device, ref PipelineLayoutCI, null, out var newLayout);
        if (res != Silk.NET.Vulkan.Result.Success)
            throw new Exception($"Failed to create ground pipeline layout: {res}");

        SharedPipelineLayout = newLayout;
    }

    /// <summary>
    /// Loads the default HDRI image from a fixed subfolder next to the executing assembly. Returns
    /// null when the assembly location has no directory or the file is missing.
    /// </summary>
    public static Teltazo.Imaging.IwHDRIImage? ReadDefaultHDRIFile()
    {
        string? exeDir = System.IO.Path.GetDirectoryName(Assembly
            .GetExecutingAssembly().Location);
        if (string.IsNullOrEmpty(exeDir))
        {
            return null;
        }

        string path = System.IO.Path.Combine(exeDir, "PowerSurfaceExtraFiles", "HDRI", "hdre_111.hdr");
        if (!System.IO.File.Exists(path))
        {
            return null;
        }

        return new Teltazo.Imaging.IwHDRIImage(path);
    }

    /// <summary>
    /// Queues each visible, non-empty subset of drawable onto one layer of the pipeline for its
    /// effect and records that layer in LayerIndexForDrawing. Effects are first normalized to their
    /// transparent or opaque variant. Gizmo and no-z-buffer meshes take layers 3 and 2 before any
    /// transparency test. Volume-clipped subsets go to the transparency layer and also to the
    /// opaque layer of the matching opaque pipeline.
    /// </summary>
    public static void AddDrawableToPipelines(ShaderIBMesh drawable)
    {
        // Adds the mesh only if it is not already last in the layer, so several subsets of one
        // drawable landing on the same layer queue it once.
        void QueueOnLayer(IwTArray<ShaderIBMesh> layer, ShaderIBMesh mesh)
        {
            if (layer.Size == 0 || !ReferenceEquals(layer[layer.Size - 1], mesh))
            {
                layer.Add(mesh);
            }
        }

        // Without a Vulkan backend there are no pipelines to queue on (the Linux viewport's stand-in).
        if (Graphics.Vulkan == null)
            return;
        // Disposed drawables are dropped silently, while a structurally incomplete one raises an
        // assertion.
        if (drawable?.IsDisposed == true || drawable?.VBMesh?.IsDisposed == true)
            return;
        if (drawable is null || drawable.VBMesh is null || drawable.Subsets is null)
        {
            IwAssert.Fails();
            return;
        }

        if (drawable.Indices is null || drawable.Indices.Size == 0)
        {
            return;
        }

        foreach (var subset in drawable.Subsets)
        {
            // Reset first, so skipped subsets read as not drawn (−1) and carry no clipper effect
            // left from an earlier call.
            subset.LayerIndexForDrawing = -1;
            subset.VolumeClipperOpaqueEffect = null;
            if (!subset.Visible) continue;
            int indexCount = subset.EndIndex - subset.StartIndex;
            if (indexCount <= 0) continue;

            bool supportedMaterialFamily = subset.Effect == BuiltInVulkanEffects.OrenNayerMaterials
                || subset.Effect == BuiltInVulkanEffects.OrenNayerMaterialsTransparent;
            bool hdriFamily = supportedMaterialFamily || subset.Effect == BuiltInVulkanEffects.HDRI
                || subset.Effect == BuiltInVulkanEffects.Phong;
            var material = subset.MaterialInstance?.BaseMaterial?.MaterialDef;
            // Blend alpha mode matters only for the HDRI-capable effects.
            bool materialBlend = hdriFamily && material is not null
                && VulkanMaterialsBuffer.ResolveEffectiveAlphaMode(material) == IwGltfAlphaMode.Blend;
            var clippers = drawable.VolumeClippers;
            bool clipOpaque = clippers.Length != 0 && (hdriFamily
                || subset.Effect == BuiltInVulkanEffects.OrenNayer
                || subset.Effect == BuiltInVulkanEffects.OrenNayerTransparent);
            if (supportedMaterialFamily)
            {
                // Example: an OrenNayerMaterials subset with TransparencyAlpha 0.5, a blend
                // material or any volume clipper becomes OrenNayerMaterialsTransparent. With none
                // of these, an OrenNayerMaterialsTransparent subset goes back to
                // OrenNayerMaterials.
                subset.Effect = (drawable.TransparencyAlpha > 0.0
                    || materialBlend || clipOpaque)
                    ? BuiltInVulkanEffects.OrenNayerMaterialsTransparent
                    : BuiltInVulkanEffects.OrenNayerMaterials;
            }
            else if (subset.Effect == BuiltInVulkanEffects.OrenNayer
                || subset.Effect == BuiltInVulkanEffects.OrenNayerTransparent)
            {
                subset.Effect = drawable.TransparencyAlpha > 0.0
                    || clipOpaque
                    ? BuiltInVulkanEffects.OrenNayerTransparent
                    : BuiltInVulkanEffects.OrenNayer;
            }
            // A null slot means no pipeline exists for this effect, so the subset asserts and is
            // skipped.
            var pipeline = Pipelines[(int)subset.Effect];
            if (pipeline is null)
            {
                IwAssert.Fails();
                continue;
            }

            // The gizmo and no-z-buffer checks come before the transparency test, so such subsets
            // never reach layer 1.
            if (subset.IBMesh.DrawAsGizmo)
            {
                subset.LayerIndexForDrawing = 3;
                QueueOnLayer(pipeline.MustSeeGizmoLayer, drawable);
                continue;
            }
            if (subset.IBMesh.NoZBuffer)
            {
                subset.LayerIndexForDrawing = 2;
                QueueOnLayer(pipeline.NoZBufferLayer, drawable);
                continue;
            }

            bool isRoundedLinesEffect =
                subset.Effect == BuiltInVulkanEffects.RoundedLine ||
                subset.Effect == BuiltInVulkanEffects.PickingRoundedLine ||
                subset.Effect == BuiltInVulkanEffects.RoundedLineOnMesh;

            // Rounded-line effects ignore the subset mesh's alpha, while clipping, blend materials
            // and the two transparent effects always count as transparent.
            bool isTransparent =
                (clipOpaque || (subset.IBMesh.TransparencyAlpha > 0.0 && !isRoundedLinesEffect)) ||
                materialBlend ||
                subset.Effect == BuiltInVulkanEffects.OrenNayerTransparent ||
                subset.Effect == BuiltInVulkanEffects.OrenNayerMaterialsTransparent;
            // OrenNayer or OrenNayerMaterials still opaque here, e.g. through the subset mesh's
            // own alpha, are switched to their transparent pipelines. Any other effect outside the
            // allowed set asserts but is still queued.
            if (isTransparent)
            {
                // Switch to a transparent-only pipeline instance if this is not a picking/hdri/phong/zebra pipeline
                if (subset.Effect == BuiltInVulkanEffects.OrenNayer)
                {
                    subset.Effect = BuiltInVulkanEffects.OrenNayerTransparent;
                    var transparentPipeline = Pipelines[(int)subset.Effect];
                    if (transparentPipeline is null)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                    pipeline = transparentPipeline;
                }
                else if (subset.Effect == BuiltInVulkanEffects.OrenNayerMaterials)
                {
                    subset.Effect = BuiltInVulkanEffects.OrenNayerMaterialsTransparent;
                    var transparentPipeline = Pipelines[(int)subset.Effect];
                    if (transparentPipeline is null)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                    pipeline = transparentPipeline;
                }
                else if (subset.Effect != BuiltInVulkanEffects.PickingTriangle
                    && !hdriFamily
                    && subset.Effect != BuiltInVulkanEffects.OrenNayerTransparent
                    && subset.Effect != BuiltInVulkanEffects.OrenNayerMaterialsTransparent)
                {
                    IwAssert.Fails();
                }
                subset.LayerIndexForDrawing = 1;
                QueueOnLayer(pipeline.TransparencyLayer, drawable);
                // Example: an OrenNayerMaterials subset with a clipper ends as
                // OrenNayerMaterialsTransparent on layer 1. It is also queued on the
                // OrenNayerMaterials opaque layer, with VolumeClipperOpaqueEffect set to that
                // effect, while LayerIndexForDrawing stays 1.
                if (clipOpaque)
                {
                    var clippedEffect = subset.Effect switch
                    {
                        BuiltInVulkanEffects.OrenNayerTransparent => BuiltInVulkanEffects.OrenNayer,
                        BuiltInVulkanEffects.OrenNayerMaterialsTransparent => BuiltInVulkanEffects.OrenNayerMaterials,
                        _ => subset.Effect
                    };
                    var opaquePipeline = Pipelines[(int)clippedEffect];
                    if (opaquePipeline is not null)
                    {
                        subset.VolumeClipperOpaqueEffect = clippedEffect;
                        QueueOnLayer(opaquePipeline.OpaqueLayer, drawable);
                    }
                }
            }
            else
            {
                // Everything that is not gizmo, no-z-buffer or transparent draws on layer 0.
                subset.LayerIndexForDrawing = 0;
                QueueOnLayer(pipeline.OpaqueLayer, drawable);
            }
        }
    }
}
