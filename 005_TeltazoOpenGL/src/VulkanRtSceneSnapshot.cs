/*
 * Builds a CPU copy of the viewport's triangle meshes for ray tracing, plus a fingerprint that
 * changes when such a copy would change. Capture walks the drawables and keeps only visible model
 * subsets. It copies vertices into nine-float records and validates indices, subset ranges and
 * transforms. It gives each triangle its colors and a deduplicated 1-based material index, then
 * emits one geometry and one instance per base or instanced transform while growing a world-space
 * bounding box. Each captured array is folded into a running byte hash that becomes Revision.
 * CaptureSourceStamp applies the same drawable and subset tests but hashes upload revisions,
 * buffer handles and flag bits through two hash lanes instead of copying geometry.
 */
using Silk.NET.Vulkan;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Diagnostics.Tracing;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO.Compression;
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;

namespace Teltazo.OpenGL;
/// <summary>
/// Resource-free snapshot of visible model triangles for ray tracing.
/// </summary>
internal sealed class VulkanRtSceneSnapshot
{
    /// <summary>
    /// Offset basis for the FNV-1a-style hashing in HashBytes and in AddSource's primary lane; both
    /// multiply by 0x100000001b3 after each XOR.
    /// </summary>
    private const ulong HashStart = 0xcbf29ce484222325;
    /// <summary>
    /// Seed and multiplier of the second lane that AddSource advances alongside the primary one, so
    /// a source stamp carries two differently mixed 64-bit values.
    /// </summary>
    private const ulong SourceHashStart = 0x6c62272e07bb0142;
    private const ulong SourceHashPrime = 0xc4ceb9fe1a85ec53;
    /// <summary>
    /// Chains every geometry key, the per-triangle records, each instance transform, the material
    /// records and the volume-clipper values in traversal order, so identical input captured the
    /// same way yields the same value.
    /// </summary>
    internal ulong Revision { get; private init; }
    internal IReadOnlyList<Geometry> Geometries { get; private init; } = Array.Empty<Geometry>();
    internal IReadOnlyList<Instance> Instances { get; private init; } = Array.Empty<Instance>();
    /// <summary>
    /// Addressed by primitive Meta.X, where 0 means no material, so Meta.X = n refers to
    /// Materials[n - 1].
    /// </summary>
    internal GpuMaterialData[] Materials { get; private init; } = Array.Empty<GpuMaterialData>();
    internal float[] VolumeClippers { get; private init; } = new float[4];
    /// <summary>
    /// World-space axis-aligned bounds over each vertex of every non-skipped triangle across all
    /// instances; both corners are zero when there are no instances.
    /// </summary>
    internal Vector3 Minimum { get; private init; }
    internal Vector3 Maximum { get; private init; }
    internal bool HasGeometry => Instances.Count != 0;
    internal bool HasTextures { get; private init; }
    /// <summary>
    /// Geometry is still captured when a reason is set, so HasGeometry and IsSupported vary
    /// independently.
    /// </summary>
    internal string? UnsupportedReason { get; private init; }
    internal bool IsSupported => UnsupportedReason == null;
    /// <summary>
    /// Enumerates the drawables once. It throws InvalidOperationException on non-finite positions,
    /// out-of-range indices, misaligned subset ranges, index counts not divisible by three, bad
    /// material references or singular transforms, so no partial snapshot is returned.
    /// </summary>
    internal static unsafe VulkanRtSceneSnapshot Capture(
        IEnumerable<ShaderIBMesh> viewportModelDrawables,
        bool sectioningActive)
    {
        ArgumentNullException.ThrowIfNull(viewportModelDrawables);

        var geometries = new List<Geometry>();
        var instances = new List<Instance>();
        var materials = new List<GpuMaterialData>();
        // Maps a material-buffer reference to its 1-based index in materials, so subsets sharing a
        // GPU record share one entry.
        var materialReferences = new Dictionary<uint, uint>();
        // Subsets without a buffer reference are deduplicated by the identity, not the equality,
        // of their material definition.
        var fallbackMaterials = new Dictionary<Teltazo.SolidsSharp.Core.IwMaterialDefinition, uint>(
            ReferenceEqualityComparer.Instance);
        var captured = new HashSet<ShaderIBMesh>(ReferenceEqualityComparer.Instance);
        // The bounds start inverted, so the first transformed vertex sets both corners.
        Vector3 min = new(float.PositiveInfinity);
        Vector3 max = new(float.NegativeInfinity);
        ulong hash = HashStart;
        bool hasTextures = false;

        // Returns a 1-based index into materials, or 0 when the subset carries no material.
        // Example: the first subset with reference 7 appends mapped record 6 and returns 1; a
        // later subset with reference 7 gets 1 from the cache without appending.
        uint CaptureMaterial(ShaderIBSubset subset)
        {
            // These two effects never carry a material, matching AddMaterialSource, which hashes
            // nothing for them.
            if (subset.Effect is BuiltInVulkanEffects.Occlusion or
                BuiltInVulkanEffects.OrenNayerTransparent)
                return 0;

            uint reference = subset.MaterialBufferReference;
            if (reference != 0 &&
                materialReferences.TryGetValue(reference, out uint existing))
            {
                return existing;
            }
            Teltazo.SolidsSharp.Core.IwMaterialDefinition? fallbackDefinition = null;
            GpuMaterialData material;
            // Reference 0 means no GPU record is used, so the record is built on the CPU from the
            // definition. Bindless texture indices are used only when the cached descriptor
            // reports them valid.
            if (reference == 0)
            {
                fallbackDefinition = subset.MaterialInstance?.BaseMaterial?.MaterialDef;
                if (fallbackDefinition == null)
                    return 0;
                if (fallbackMaterials.TryGetValue(fallbackDefinition, out existing))
                    return existing;

                var textures = VulkanMaterialTextureDescriptor.GetCached(subset.MaterialInstance);
                bool bindless = textures?.IsBindlessValid == true;
                material = VulkanMaterialsBuffer.CreateRecord(
                    fallbackDefinition,
                    availableTextureMask: bindless ? textures!.AvailableTextureMask : 0,
                    textureIndices: bindless
                        ? textures!.BindlessTextureIndices
                        : null);
            }
            else
            {
                // A nonzero reference is 1-based into the mapped materials buffer; an unmapped
                // buffer or a value above 16384 is rejected before the pointer read.
                var materialBuffer = VulkanMaterialsBuffer.RequireBufferInfo();
                if (!materialBuffer.Allocation.IsMapped ||
                    reference > 16384u)
                {
                    throw new InvalidOperationException(
                        "Invalid material reference in the viewport RT snapshot.");
                }
                material = ((GpuMaterialData*)materialBuffer.Allocation.MappedPointer)[reference - 1];
            }
            materials.Add(material);
            // A nonzero Meta.Y in any captured record sets HasTextures.
            hasTextures |= material.Meta.Y != 0;
            // Reading Count after Add makes the index 1-based, which keeps 0 free for no material;
            // checked throws rather than wrapping.
            uint materialIndex = checked((uint)materials.Count);
            if (fallbackDefinition != null)
                fallbackMaterials.Add(fallbackDefinition, materialIndex);
            else
                materialReferences.Add(reference, materialIndex);
            return materialIndex;
        }

        // The sectioning reason is set first, so the later vertex-color reason, assigned with ??=,
        // never replaces it.
        string? unsupported = sectioningActive
            ? "Ray-traced viewport effects are unavailable while section caps require " +
            "an equivalent ray representation."
            : null;
        foreach (var drawable in viewportModelDrawables)
        {
            // Reference identity skips a drawable that is enumerated a second time.
            if (!captured.Add(drawable)) continue;
            // CaptureSourceStamp repeats these drawable tests and the subset filter below, so the
            // stamp watches the drawables this method can read.
            if (drawable.MeshType != MeshPrimitiveType.MeshTriangle) continue;
            if (drawable.VBMesh?.Vertices == null) continue;
            if (drawable.NoZBuffer ||
                drawable.DrawAsGizmo ||
                drawable.DrawOverReferenceGeom ||
                drawable.Indices.Size == 0)
                continue;

            // Only visible subsets on drawing layers 0 or 1, with a non-empty index range and a
            // model effect, are traced.
            var modelSubsets = drawable.Subsets
                .Where(subset =>
                    subset.Visible &&
                    subset.LayerIndexForDrawing is >= 0 and <= 1 &&
                    subset.EndIndex > subset.StartIndex &&
                    IsModelEffect(subset.Effect))
                .ToArray();
            if (modelSubsets.Length == 0)
                continue;
            // A drawable with any vertex-color subset is skipped entirely, not just that subset,
            // and records the unsupported reason.
            if (modelSubsets.Any(subset =>
                    subset.Effect == BuiltInVulkanEffects.ColoredVertices))
            {
                unsupported ??=
                    "Ray-traced viewport effects do not yet support vertex-color diagnostic display modes.";
                continue;
            }
            if (drawable.Indices.Size % 3 != 0)
                throw new InvalidOperationException(
                    "RT triangle indices must be divisible by three.");

            int vertexCount = drawable.VBMesh.Vertices.Size;
            // Nine floats per vertex: position, normal, then three UV-or-color components. The
            // checked multiplication throws on overflow instead of undersizing the array. Example:
            // 100 vertices give 900 floats, and vertex 3 starts at 27.
            var vertices = new float[checked(vertexCount * 9)];
            for (int i = 0; i < vertexCount; i++)
            {
                var position = drawable.VBMesh.Vertices[i];
                // A missing or shorter normal or UV array yields zero vectors for the remaining
                // vertices instead of failing.
                var normal = i < drawable.VBMesh.Normals?.Size
                    ? drawable.VBMesh.Normals[i]
                    : default;
                var uv = i < drawable.VBMesh.UVOrColors?.Size
                    ? drawable.VBMesh.UVOrColors[i]
                    : default;
                int vertexOffset = i * 9;
                vertices[vertexOffset] = position.x;
                vertices[vertexOffset + 1] = position.y;
                vertices[vertexOffset + 2] = position.z;
                vertices[vertexOffset + 3] = normal.x;
                vertices[vertexOffset + 4] = normal.y;
                vertices[vertexOffset + 5] = normal.z;
                vertices[vertexOffset + 6] = uv.x;
                vertices[vertexOffset + 7] = uv.y;
                vertices[vertexOffset + 8] = uv.z;
                // Only positions are checked for finiteness; normals and UVs are copied as they
                // are.
                if (!float.IsFinite(position.x) ||
                    !float.IsFinite(position.y) ||
                    !float.IsFinite(position.z))
                {
                    throw new InvalidOperationException(
                        "Non-finite model coordinates cannot be traced.");
                }
            }

            var indices = new uint[drawable.Indices.Size];
            for (int i = 0; i < indices.Length; i++)
            {
                int index = drawable.Indices[i];
                // The uint cast folds the negative check into the upper-bound check: -1 becomes
                // 4294967295, which is never below vertexCount.
                if ((uint)index >= (uint)vertexCount)
                    throw new InvalidOperationException(
                        "RT snapshot encountered an invalid triangle index.");
                indices[i] = (uint)index;
            }

            // Every triangle starts with Meta.Y bit 0 set, and only triangles covered by a
            // captured subset are overwritten. Uncovered triangles stay marked, so they are
            // excluded from the bounds and from the all-marked test.
            var primitives = new VulkanRtPrimitiveData[indices.Length / 3];
            for (int i = 0; i < primitives.Length; i++)
                primitives[i].Meta = new GpuUInt4(0, 1, 0, 0);

            foreach (var subset in modelSubsets)
            {
                // A subset range must lie inside the index array and start and end on triangle
                // boundaries; StartIndex 6 and EndIndex 12 cover triangles 2 and 3.
                if (subset.StartIndex < 0 ||
                    subset.EndIndex > indices.Length ||
                    subset.StartIndex % 3 != 0 ||
                    subset.EndIndex % 3 != 0)
                {
                    throw new InvalidOperationException(
                        "RT snapshot encountered an invalid triangle subset range.");
                }
                // Called before materials and colors are read; CaptureSourceStamp makes the same
                // call before hashing them.
                subset.RefreshMaterialAppearance(false);
                uint materialIndex = CaptureMaterial(subset);
                var color = Color(subset.Color);
                var backColor = Color(subset.ColorBack);
                // With a material instance, both faces take one alpha: the object opacity when a
                // material record was captured, otherwise the subset's effective opacity. Without
                // a material instance, a zero-alpha color becomes a white front and a (1, 0.5, 1,
                // 1) back.
                if (subset.MaterialInstance != null)
                {
                    color.W = materialIndex != 0
                        ? drawable.ObjectOpacity
                        : subset.EffectiveOpacity;
                    backColor.W = color.W;
                }
                else if (color.W == 0)
                {
                    color = Vector4.One;
                    backColor = new Vector4(1.0f, 0.5f, 1.0f, 1.0f);
                }

                // Overlapping subsets overwrite earlier writes for the same triangle, so the last
                // matching subset wins.
                for (int triangle = subset.StartIndex / 3;
                    triangle < subset.EndIndex / 3;
                    triangle++)
                {
                    // Triangles beyond the flags array get flags 0, which means no palette color
                    // and bit 0 clear.
                    int vulkanFlags = triangle < drawable.ShaderFlags.Size
                        ? (int)drawable.ShaderFlags[triangle]
                        : 0;
                    var front = color;
                    var back = backColor;
                    // Bits 14 to 21 hold a palette quality. Bit 0 passes into Meta.Y, where it
                    // excludes the triangle from the bounds. These are exactly the bits kept by
                    // the 0x3fc001 mask in CaptureSourceStamp.
                    uint quality = (uint)((vulkanFlags >> 14) & 0xff);
                    uint randomFlags = (uint)(vulkanFlags & 1);
                    if (quality != 0 && !subset.OverrideColor)
                    {
                        // Palette entries are four floats starting at component 48 of the shared
                        // camera data. Quality 5 reads components 68 to 70, and quality 133 wraps
                        // to 5 through % 128. The highest start, 48 + 127 * 4 = 556, stays below
                        // the 560 components CaptureSourceStamp hashes.
                        int paletteOffset = 48 + (int)(quality % 128) * 4;
                        var paletteRandom = VulkanPipelineMaster.SharedCamreaData;
                        front.X = paletteRandom[paletteOffset];
                        front.Y = paletteRandom[paletteOffset + 1];
                        front.Z = paletteRandom[paletteOffset + 2];
                        // The back face is the palette color scaled to 75 percent with the front
                        // alpha kept, and two high flag bits are ORed into Meta.Y.
                        back = new Vector4(front.X * 0.75f, front.Y * 0.75f,
                            front.Z * 0.75f, front.W);
                        randomFlags |= 0x60000000u;
                    }
                    // Meta holds the material index, the flags, the object id and the
                    // reflection-lighting tag in X, Y, Z and W.
                    primitives[triangle] = new VulkanRtPrimitiveData()
                    {
                        FrontColor = front,
                        BackColor = back,
                        Meta = new GpuUInt4(
                            materialIndex,
                            randomFlags,
                            (uint)subset.ObjectID,
                            ReflectionLightingTag(subset.Effect))
                    };
                }
            }
            // A drawable whose triangles all carry Meta.Y bit 0 adds no geometry, no instance and
            // no hash input.
            if (primitives.All(primitive => (primitive.Meta.Y & 1u) != 0))
                continue;

            // GeometryKey depends only on vertex and index contents; colors and transforms enter
            // the revision separately.
            ulong geometryKey = HashBytes<float>(HashStart, vertices);
            geometryKey = HashBytes<uint>(geometryKey, indices);
            int geometryIndex = geometries.Count;
            geometries.Add(new Geometry()
            {
                Vertices = vertices,
                Indices = indices,
                Primitives = primitives,
                GeometryKey = geometryKey
            });
            // For each geometry, in capture order, the revision chains its key and then its
            // primitive bytes.
            hash = HashBytes<ulong>(hash, new ulong[] { geometryKey });
            hash = HashBytes<VulkanRtPrimitiveData>(hash, primitives);

            // Iteration -1 emits the drawable's own transform, and each later iteration combines
            // it with one instance matrix, so n instance matrices yield n + 1 instances sharing
            // one geometry.
            for (int instance = -1;
                instance < drawable.InstanceMatrices.Size;
                instance++)
            {
                // Cloning keeps later edits to the drawable's array out of the snapshot; a missing
                // or wrong-length transform falls back to identity.
                float[] transform = drawable.ObjectToWorldTransform is
                    { Length: 16 } existing
                    ? (float[])existing.Clone()
                    : Identity();
                if (instance >= 0)
                {
                    float[] instanceTransform = drawable.InstanceMatrices[instance];
                    if (instanceTransform.Length != 16)
                        throw new InvalidOperationException(
                            "RT instance transforms require sixteen column-major values.");
                    var combined = new float[16];
                    GLSLShader.Matrix4x4Mult(transform, instanceTransform, combined);
                    transform = combined;
                }
                // A zero or non-finite determinant of the upper-left 3x3, or any non-finite
                // element, rejects the whole capture.
                double determinant = Determinant3(transform);
                if (transform.Any(value => !float.IsFinite(value)) ||
                    determinant == 0 || !double.IsFinite(determinant))
                {
                    throw new InvalidOperationException(
                        "A non-finite or singular model instance cannot be traced.");
                }
                instances.Add(new Instance(geometryIndex, transform));
                hash = HashBytes<float>(hash, transform);
                // The bounds loop visits each index, so a shared vertex is transformed once per
                // referencing triangle; triangles with Meta.Y bit 0 are skipped.
                for (int i = 0; i < indices.Length; i++)
                {
                    if ((primitives[i / 3].Meta.Y & 1u) != 0) continue;
                    int offset = (int)indices[i] * 9;
                    var world = TransformPoint(transform, new Vector3(
                        vertices[offset], vertices[offset + 1], vertices[offset + 2]));
                    if (!float.IsFinite(world.X) ||
                        !float.IsFinite(world.Y) ||
                        !float.IsFinite(world.Z))
                    {
                        throw new InvalidOperationException(
                            "Transformed model coordinates exceed the RT floating-point range.");
                    }
                    min = Vector3.Min(min, world);
                    max = Vector3.Max(max, world);
                }
            }
        }
        // Materials and the current volume clippers close the revision, so changing either alters
        // it even when geometry is unchanged.
        var materialArray = materials.ToArray();
        hash = HashBytes<GpuMaterialData>(hash, materialArray);
        hash = HashBytes<float>(hash, VulkanVolumeClippers.Snapshot);
        return new VulkanRtSceneSnapshot()
        {
            Geometries = geometries.AsReadOnly(),
            Instances = instances.AsReadOnly(),
            Materials = materialArray,
            Revision = hash,
            VolumeClippers = VulkanVolumeClippers.Snapshot,
            Minimum = instances.Count != 0 ? min : Vector3.Zero,
            Maximum = instances.Count != 0 ? max : Vector3.Zero,
            HasTextures = hasTextures,
            UnsupportedReason = unsupported
        };
    }
    /// <summary>
    /// Cheap revision token for detecting RT-relevant scene edits without
    /// performing a full transformed-scene capture every progressive frame.
    /// It hashes mesh upload revisions and buffer handles, and reads complete
    /// vertex or index contents only where no upload exists or it has changed.
    /// </summary>
    internal static VulkanRtSceneSourceStamp CaptureSourceStamp(
        System.Collections.Generic.IReadOnlyList<ShaderIBMesh> viewportModelDrawables,
        bool sectioningActive)
    {
        ArgumentNullException.ThrowIfNull(viewportModelDrawables);

        // Both lanes start from different seeds and are updated by every AddSource call; the
        // returned stamp is the pair.
        ulong hash = HashStart;
        ulong secondary = SourceHashStart;
        // Global inputs come first: the sectioning state, the texture epoch and the volume-clipper
        // revision.
        AddSource(ref hash, ref secondary, sectioningActive ? 1UL : 0UL);
        AddSource(ref hash, ref secondary, VulkanGlobalMaterialTextures.Epoch);
        AddSource(ref hash, ref secondary, VulkanVolumeClippers.Revision);

        float[] sharedCameraData = VulkanPipelineMaster.SharedCamreaData;
        // Components 48 up to 560 are the palette region Capture reads (48 + 128 * 4 = 560). Their
        // count is hashed first, and Math.Max turns an array shorter than 48 into count 0 with no
        // loop.
        int cameraComponentCount = Math.Min(sharedCameraData.Length, 560);
        AddSource(ref hash, ref secondary, unchecked((uint)Math.Max(0, cameraComponentCount - 48)));
        for (int i = 48; i < cameraComponentCount; i++)
            AddSource(ref hash, ref secondary,
                BitConverter.SingleToUInt32Bits(sharedCameraData[i]));

        int modelCount = 0;
        Dictionary<uint, VulkanRtSceneSourceStamp>? sourceMaterialRecordHashes = null;
        // Drawables are hashed in enumeration order, so reordering the list changes the stamp.
        foreach (var drawable in viewportModelDrawables)
        {
            var mesh = drawable.VBMesh;
            if (drawable.MeshType != MeshPrimitiveType.MeshTriangle ||
                mesh?.Vertices == null ||
                drawable.NoZBuffer ||
                drawable.DrawAsGizmo ||
                drawable.DrawOverReferenceGeom ||
                drawable.Indices.Size == 0)
            {
                continue;
            }

            // Matching subsets are counted first, and a drawable with none is skipped before
            // anything of it is hashed.
            int drawableSubsetCount = 0;
            for (int i = 0; i < drawable.Subsets.Size; i++)
            {
                var subset = drawable.Subsets[i];
                if (subset.Visible &&
                    subset.LayerIndexForDrawing is >= 0 and <= 1 &&
                    subset.EndIndex > subset.StartIndex &&
                    IsModelEffect(subset.Effect))
                {
                    drawableSubsetCount++;
                }
            }
            if (drawableSubsetCount == 0)
                continue;

            modelCount++;
            AddSource(ref hash, ref secondary, 0x4D455348u); // MESH
            // Identity hash codes tie the stamp to these specific drawable and mesh objects, so
            // replacing one with an equal-content object can change it.
            AddSource(ref hash, ref secondary,
                unchecked((uint)RuntimeHelpers.GetHashCode(drawable)));

            // CPU geometry membership and Vulkan revisions.
            AddSource(ref hash, ref secondary, unchecked((uint)RuntimeHelpers.GetHashCode(mesh)));
            // When a vertex buffer exists and vertices are unchanged, the handle and upload
            // revision stand in for the vertex contents; otherwise the full arrays are hashed
            // below.
            AddSource(ref hash, ref secondary, mesh.VulkanVBO?.Buffer.Handle ?? 0);
            AddSource(ref hash, ref secondary, mesh.RtVertexUploadRevision);
            AddSource(ref hash, ref secondary, unchecked((uint)mesh.Vertices.Size));
            AddSource(ref hash, ref secondary, unchecked((uint)(mesh.Normals?.Size ?? 0)));
            AddSource(ref hash, ref secondary, unchecked((uint)(mesh.UVOrColors?.Size ?? 0)));
            AddSource(ref hash, ref secondary, mesh.VerticesHaveChanged ? 1UL : 0);
            if (mesh.VulkanVBO == null || mesh.VerticesHaveChanged)
            {
                AddVectorArraySource(ref hash, ref secondary, mesh.Vertices);
                AddVectorArraySource(ref hash, ref secondary, mesh.Normals);
                AddVectorArraySource(ref hash, ref secondary, mesh.UVOrColors);
            }

            // Index geometry and triangle material-flag revisions.
            AddSource(ref hash, ref secondary, drawable.VulkanIBO?.Buffer.Handle ?? 0);
            AddSource(ref hash, ref secondary, drawable.RtIndexUploadRevision);
            AddSource(ref hash, ref secondary, unchecked((uint)drawable.UploadedIndexCount));
            // Both uploaded and CPU index counts are hashed; raw indices are hashed only when no
            // index buffer exists or indices are modified.
            AddSource(ref hash, ref secondary, unchecked((uint)drawable.Indices.Size));
            AddSource(ref hash, ref secondary, drawable.IndicesModified ? 1UL : 0);
            if (drawable.VulkanIBO == null || drawable.IndicesModified)
            {
                for (int i = 0; i < drawable.Indices.Size; i++)
                    AddSource(ref hash, ref secondary,
                        unchecked((uint)drawable.Indices[i]));
            }
            // The flags revision and count are always hashed; per-triangle values are hashed only
            // when no flags buffer exists or the flags are modified.
            AddSource(ref hash, ref secondary, drawable.RtPhysicalFlagsRevision);
            AddSource(ref hash, ref secondary, unchecked((uint)drawable.ShaderFlags.Size));
            if (drawable.VulkanShaderFlagsSSBO == null ||
                drawable.ShaderFlagsModified)
            {
                // The mask keeps only bit 0 and bits 14 to 21, the bits Capture reads, so edits to
                // other bits do not change these values.
                for (int i = 0; i < drawable.ShaderFlags.Size; i++)
                    AddSource(ref hash, ref secondary,
                        drawable.ShaderFlags[i] & 0x3fc001u);
            }

            // Design-time transparency and object placement.
            AddSource(ref hash, ref secondary, BitConverter.SingleToUInt32Bits(drawable.ObjectOpacity));
            // A null transform hashes as length -1, which keeps it distinct from an empty array.
            AddFloatArraySource(ref hash, ref secondary, drawable.ObjectToWorldTransform);
            AddSource(ref hash, ref secondary, unchecked((uint)drawable.InstanceMatrices.Size));
            for (int i = 0; i < drawable.InstanceMatrices.Size; i++)
                AddFloatArraySource(ref hash, ref secondary, drawable.InstanceMatrices[i]);
            AddSource(ref hash, ref secondary, unchecked((uint)drawableSubsetCount));

            // Color/material semantics for each source subset.
            for (int i = 0; i < drawable.Subsets.Size; i++)
            {
                var subset = drawable.Subsets[i];
                if (!subset.Visible ||
                    subset.LayerIndexForDrawing is < 0 or > 1 ||
                    subset.EndIndex <= subset.StartIndex ||
                    !IsModelEffect(subset.Effect))
                {
                    continue;
                }
                // Refreshed before hashing, as Capture does before reading these values.
                subset.RefreshMaterialAppearance(false);
                AddSource(ref hash, ref secondary, 0x53554253u); // SUBS
                AddSource(ref hash, ref secondary, unchecked((uint)i));
                AddSource(ref hash, ref secondary, unchecked((uint)subset.StartIndex));
                AddSource(ref hash, ref secondary, unchecked((uint)subset.EndIndex));
                AddSource(ref hash, ref secondary, unchecked((uint)subset.LayerIndexForDrawing));
                AddSource(ref hash, ref secondary, unchecked((uint)(int)subset.Effect));
                AddSource(ref hash, ref secondary, unchecked((uint)subset.ObjectID));
                AddSource(ref hash, ref secondary, subset.OverrideColor ? 1UL : 0);
                AddColorSource(ref hash, ref secondary, subset.Color);
                AddColorSource(ref hash, ref secondary, subset.ColorBack);
                AddSource(ref hash, ref secondary, BitConverter.SingleToUInt32Bits(subset.EffectiveOpacity));
                AddSource(ref hash, ref secondary, subset.MaterialInstance != null ? 1UL : 0);
                AddSource(ref hash, ref secondary, subset.MaterialBufferReference);
                // Material record hashes are cached per reference for the rest of this call.
                AddMaterialSource(ref hash, ref secondary, subset,
                    ref sourceMaterialRecordHashes);
            }
        }

        AddSource(ref hash, ref secondary, unchecked((uint)modelCount));
        return new VulkanRtSceneSourceStamp(hash, secondary);
    }
    /// <summary>
    /// One copy of a drawable's triangles: nine floats per vertex, three indices per triangle and
    /// one primitive record per triangle.
    /// </summary>
    internal sealed class Geometry
    {
        internal required float[] Vertices { get; init; }
        internal required uint[] Indices { get; init; }
        internal required VulkanRtPrimitiveData[] Primitives { get; init; }
        internal required ulong GeometryKey { get; init; }
    }
    /// <summary>
    /// Transform is a 16-float column-major matrix applied to Geometries[GeometryIndex].
    /// </summary>
    internal readonly record struct Instance(int GeometryIndex, float[] Transform);
    /// <summary>
    /// Reads m as column-major with translation in elements 12 to 14 and ignores the bottom row, so
    /// there is no perspective divide. Identity with m[12] = 5 moves (1, 2, 3) to (6, 2, 3).
    /// </summary>
    internal static Vector3 TransformPoint(float[] m, Vector3 p) => new(
        m[0] * p.X + m[4] * p.Y + m[8] * p.Z + m[12],
        m[1] * p.X + m[5] * p.Y + m[9] * p.Z + m[13],
        m[2] * p.X + m[6] * p.Y + m[10] * p.Z + m[14]);
    /// <summary>
    /// Determinant of the upper-left 3x3 block, computed in double so products of large floats
    /// cannot overflow before the finiteness check.
    /// </summary>
    private static double Determinant3(float[] m) => m[0] * ((double)m[5] * m[10] - (double)m[9] * m[6]) -
        m[4] * ((double)m[1] * m[10] - (double)m[9] * m[2]) +
        m[8] * ((double)m[1] * m[6] - (double)m[5] * m[2]);
    private static float[] Identity() => new float[]
    {
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 1, 0,
        0, 0, 0, 1
    };
    private static Vector4 Color(ColorVector4f value) => new(value.R, value.G, value.B, value.A);
    /// <summary>
    /// The tag goes into Meta.W; effects not listed, such as Occlusion or Zebra, get 0.
    /// </summary>
    private static uint ReflectionLightingTag(BuiltInVulkanEffects effect) => effect switch
    {
        BuiltInVulkanEffects.HDRI => 3,
        BuiltInVulkanEffects.Phong => 2,
        BuiltInVulkanEffects.OrenNayer or
        BuiltInVulkanEffects.OrenNayerTransparent => 4,
        BuiltInVulkanEffects.OrenNayerMaterials or
        BuiltInVulkanEffects.OrenNayerMaterialsTransparent => 1,
        _ => 0
    };
    private static bool IsModelEffect(BuiltInVulkanEffects effect) => effect is
        BuiltInVulkanEffects.OrenNayer or BuiltInVulkanEffects.HDRI or
        BuiltInVulkanEffects.Phong or BuiltInVulkanEffects.Occlusion or
        BuiltInVulkanEffects.Zebra or BuiltInVulkanEffects.DraftAngle or
        BuiltInVulkanEffects.ColoredVertices or BuiltInVulkanEffects.TextureShader or
        BuiltInVulkanEffects.OrenNayerTransparent or BuiltInVulkanEffects.Normal or
        BuiltInVulkanEffects.Cavity or BuiltInVulkanEffects.OrenNayerMaterials or
        BuiltInVulkanEffects.OrenNayerMaterialsTransparent;
    /// <summary>
    /// The primary lane takes an FNV-1a step over a whole 64-bit value instead of per byte, so it
    /// differs from HashBytes over the same data. The secondary lane adds a constant, rotates left
    /// by 29 and multiplies.
    /// </summary>
    private static void AddSource(ref ulong primary, ref ulong secondary, ulong value)
    {
        primary = (primary ^ value) * 0x100000001b3UL;
        secondary = System.Numerics.BitOperations.RotateLeft(
            secondary ^ (value + 0x9e3779b97f4a7c15UL), 29) *
            SourceHashPrime;
    }
    private static void AddFloatArraySource(ref ulong primary, ref ulong secondary, float[]? values)
    {
        // The length goes first, with null as -1 (0xFFFFFFFF), so null, empty and different-length
        // arrays hash differently before any element.
        AddSource(ref primary, ref secondary,
            unchecked((uint)(values?.Length ?? -1)));
        if (values == null) return;
        for (int i = 0; i < values.Length; i++)
            AddSource(ref primary, ref secondary,
                BitConverter.SingleToUInt32Bits(values[i]));
    }
    private static void AddVectorArraySource(ref ulong primary, ref ulong secondary,
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3f>? values)
    {
        // Same null-as-minus-one length prefix, then the x, y and z bit patterns of each vector.
        AddSource(ref primary, ref secondary,
            unchecked((uint)(values?.Size ?? -1)));
        if (values == null) return;
        for (int i = 0; i < values.Size; i++)
        {
            var value = values[i];
            AddSource(ref primary, ref secondary,
                BitConverter.SingleToUInt32Bits(value.x));
            AddSource(ref primary, ref secondary,
                BitConverter.SingleToUInt32Bits(value.y));
            AddSource(ref primary, ref secondary,
                BitConverter.SingleToUInt32Bits(value.z));
        }
    }
    private static void AddColorSource(ref ulong primary, ref ulong secondary,
        ColorVector4f value)
    {
        // Components are hashed by exact bit pattern, so 0.0 and -0.0, or NaNs with different
        // payloads, count as different.
        AddSource(ref primary, ref secondary,
            BitConverter.SingleToUInt32Bits(value.R));
        AddSource(ref primary, ref secondary,
            BitConverter.SingleToUInt32Bits(value.G));
        AddSource(ref primary, ref secondary,
            BitConverter.SingleToUInt32Bits(value.B));
        AddSource(ref primary, ref secondary,
            BitConverter.SingleToUInt32Bits(value.A));
    }
    /// <summary>
    /// Mixes in the definition revision and a hash of the material record Capture would resolve for
    /// this subset. It returns early for the two effects to which Capture gives no material.
    /// </summary>
    private static unsafe void AddMaterialSource(ref ulong primary, ref ulong secondary, ShaderIBSubset subset,
        ref Dictionary<uint, VulkanRtSceneSourceStamp>? materialRecordHashes)
    {
        if (subset.Effect is BuiltInVulkanEffects.Occlusion or
            BuiltInVulkanEffects.OrenNayerTransparent)
            return;

        uint reference = subset.MaterialBufferReference;
        var materialDefinition = subset.MaterialInstance?.BaseMaterial?.MaterialDef;
        AddSource(ref primary, ref secondary,
            unchecked((ulong)(materialDefinition?.Revision ?? 0)));
        GpuMaterialData material;
        if (reference != 0)
        {
            // The cache is created lazily; a repeated reference reuses the stored pair instead of
            // re-reading and rehashing the record.
            materialRecordHashes ??=
                new Dictionary<uint, VulkanRtSceneSourceStamp>();
            if (materialRecordHashes.TryGetValue(reference,
                out VulkanRtSceneSourceStamp cached))
            {
                AddSource(ref primary, ref secondary,
                    cached.Primary);
                AddSource(ref primary, ref secondary,
                    cached.Secondary);
                return;
            }
            var materialBuffer = VulkanMaterialsBuffer.RequireBufferInfo();
            // Same mapping and upper-bound check as Capture before the pointer read.
            if (!materialBuffer.Allocation.IsMapped ||
                reference > 16384u)
            {
                throw new InvalidOperationException(
                    "Invalid material reference in the viewport RT source stamp.");
            }
            material = ((GpuMaterialData*)materialBuffer.Allocation.MappedPointer)
            [reference - 1];
        }
        else
        {
            // With neither a reference nor a definition, only the zero revision above is mixed in.
            if (materialDefinition == null) return;
            var textures = VulkanMaterialTextureDescriptor
                .GetCached(subset.MaterialInstance);
            bool textureDescriptorValid = textures?.IsBindlessValid == true;
            // Builds the record the way Capture's fallback path does, so a change in descriptor
            // validity or texture indices alters the stamp.
            material = VulkanMaterialsBuffer.CreateRecord(
                    materialDefinition,
                    availableTextureMask: textureDescriptorValid
                        ? textures!.AvailableTextureMask
                        : 0,
                    textureIndices: textureDescriptorValid
                        ? textures!.BindlessTextureIndices
                        : null);
        }
        // The record's raw bytes are hashed one byte per AddSource call into a fresh pair of
        // lanes, and that pair is then mixed into the running stamp.
        var materialSpan = MemoryMarshal.CreateReadOnlySpan(ref material, 1);
        ulong materialHash = HashStart;
        ulong materialSecondary = SourceHashStart;
        foreach (byte value in MemoryMarshal.AsBytes(materialSpan))
            AddSource(ref materialHash, ref materialSecondary, value);
        if (reference != 0)
            materialRecordHashes!.Add(reference, new VulkanRtSceneSourceStamp(materialHash, materialSecondary));
        AddSource(ref primary, ref secondary, materialHash);
        AddSource(ref primary, ref secondary, materialSecondary);
    }
    /// <summary>
    /// FNV-1a over the raw bytes of any unmanaged span; arrays convert implicitly, and the hash
    /// parameter lets callers chain calls.
    /// </summary>
    private static ulong HashBytes<T>(ulong hash, ReadOnlySpan<T> values) where T : unmanaged
    {
        ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(values);
        foreach (byte value in bytes) hash = (hash ^ value) * 0x100000001b3UL;
        return hash;
    }
}
