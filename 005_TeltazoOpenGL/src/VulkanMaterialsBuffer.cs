/*
 * Keeps one host-visible, persistently mapped Vulkan storage buffer of fixed 288-byte material
 * records, with all mutable state in static fields guarded by a single lock.
 * GetOrCreateMaterialReference turns a material definition plus its texture context into a 1-based
 * record reference. It builds the record with CreateRecord and copies it straight into mapped
 * memory with WriteRecord; 0 means no extended record. Records are only appended, cached per
 * definition and texture context, and reused while the definition's revision is unchanged. When
 * the buffer is full, requests return 0 and raise a flag; CompleteFrameUsageAndCompactIfNeeded
 * then waits for GPU idle and discards every record, and Destroy releases the buffer.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL
{
    /// <summary>
    /// Owns the process-wide persistently mapped Vulkan materials ring buffer.
    /// </summary>
    internal static class VulkanMaterialsBuffer
    {
        /// <summary>
        /// Capacity in records. References handed out run from 1 to this value, because reference 0
        /// is reserved for "no extended record".
        /// </summary>
        internal const uint MaxMaterialCount = 16384u;
        /// <summary>
        /// Stride of one record in the buffer. The static constructor checks that GpuMaterialData
        /// has exactly this size, and WriteRecord uses it to compute byte offsets.
        /// </summary>
        internal const uint RecordSizeBytes = 288u;

        // GpuMaterialData is deliberately kept at the shared 288-byte ABI so texture
        // flags, clearcoat, transmission, sheen, iridescence, anisotropy, and car-paint
        // fields are not clipped.
        internal const ulong BufferSizeBytes =
            (ulong)MaxMaterialCount * RecordSizeBytes;

        /// <summary>
        /// Guards every mutable static field below. WriteRecord reads _bufferInfo without taking
        /// the lock, so it must only be reached from code that already holds it.
        /// </summary>
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Two-level cache. The outer key uses reference identity, not Equals, so two equal-valued
        /// definition objects get separate records. The inner key is (binding identity, texture
        /// mask), because one definition bound with different textures produces different records.
        /// </summary>
        private static readonly Dictionary<IwMaterialDefinition, Dictionary<(ulong BindingIdentity, uint TextureMask), MaterialEntry>> Entries =
            new(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Null until EnsureCreatedLocked succeeds, and null again after Destroy; the next request
        /// then recreates the buffer.
        /// </summary>
        private static BufferInfo? _bufferInfo;
        /// <summary>
        /// Next free record index, which is also the number of records written. Resetting it to 0
        /// lets later requests overwrite old records from the start of the buffer.
        /// </summary>
        private static uint _recordCount = 0u;
        /// <summary>
        /// Set when a request finds the buffer full. CompleteFrameUsageAndCompactIfNeeded checks it
        /// to decide whether to wait for the GPU and discard all records.
        /// </summary>
        private static bool _capacityFallbackOccurred;
        private static bool _reportedCapacityFallback;

        /// <summary>
        /// Runs once before first use of the class. If it throws, the class cannot be used at all,
        /// so a layout mismatch fails at startup rather than corrupting records.
        /// </summary>
        static VulkanMaterialsBuffer()
        {
            // WriteRecord copies RecordSizeBytes from the struct. A size mismatch would shift
            // every record after the first, or copy past the end of the struct.
            int actualSize = Marshal.SizeOf<GpuMaterialData>();
            if (actualSize != (int)RecordSizeBytes)
                throw new TypeLoadException(
                    $"GpuMaterialData must be {RecordSizeBytes} bytes, but is {actualSize} bytes.");
        }

        /// <summary>
        /// Creates the buffer on first call so the caller can bind it in a descriptor set before
        /// any record exists.
        /// </summary>
        internal static BufferInfo RequireBufferInfo()
        {
            lock (SyncRoot)
            {
                EnsureCreatedLocked();
                return _bufferInfo
                    ?? throw new InvalidOperationException(
                        "The Vulkan materials buffer has not been initialized.");
            }
        }

        internal static void EnsureCreated()
        {
            lock (SyncRoot)
                EnsureCreatedLocked();
        }

        /// <summary>
        /// Caller must hold SyncRoot. Once the buffer exists this returns at once, so repeated
        /// calls are cheap and allocate nothing.
        /// </summary>
        private static void EnsureCreatedLocked()
        {
            if (_bufferInfo is not null)
                return;

            if (Graphics.Vulkan is null)
                throw new InvalidOperationException(
                    "Vulkan must be initialized before MaterialsBuffer.");

            // Allocates MaxMaterialCount × 288 bytes (16,384 × 288 = 4,718,592 bytes, which is 4.5
            // MiB) as a storage buffer the CPU can write.
            Graphics.Vulkan.CreateHostVisibleBuffer(
                BufferSizeBytes,
                BufferUsageFlags.StorageBufferBit,
                out Silk.NET.Vulkan.Buffer materials,
                out VulkanMemoryAllocation allocation);

            // Records are written through Allocation.MappedPointer with no map call of their own.
            // An unmapped allocation is released here and rejected rather than stored.
            if (!allocation.IsMapped)
            {
                Graphics.Vulkan.DeleteBuffer(new BufferInfo
                {
                    Buffer = materials,
                    Allocation = allocation
                });

                throw new InvalidOperationException(
                    "MaterialsBuffer must be persistently mapped.");
            }

            // From here _bufferInfo is non-null, which stops later calls from allocating again.
            _bufferInfo = new BufferInfo
            {
                Buffer = materials,
                Allocation = allocation
            };
            // A new buffer holds no records, so the counters and cache restart together. Otherwise
            // cached references would point at slots that were never written.
            _recordCount = 0u;
            _capacityFallbackOccurred = false;
            _reportedCapacityFallback = false;
            Entries.Clear();
        }

        /// <summary>
        /// 16,384 slots occupy 4.5 MiB. Frames that need more unique material slots than this fail
        /// instead of silently substituting basic push-constant material values.
        /// </summary>
        internal static bool CompleteFrameUsageAndCompactIfNeeded(uint maximumFrameRecords)
        {
            // Call at a frame boundary once the frame's references have been requested. It returns
            // true only when a full buffer forced a reset, and the caller must then request
            // references again. Example: 20,000 records needed throws, because even an empty
            // buffer holds only 16,384. 12,000 needed after an overflow waits, resets, and returns
            // true. 0 needed returns false without checking anything.
            VulkanBackend? backend = Graphics.Vulkan;
            if (backend is null || !backend.IsFramePreparationSynchronized)
                throw new InvalidOperationException(
                    "MaterialsBuffer compaction requires the pre-frame resource gate.");

            if (maximumFrameRecords == 0u)
                return false;

            if (maximumFrameRecords > MaxMaterialCount)
                throw new InvalidOperationException(
                    $"The current frame requires {maximumFrameRecords} extended material records, but MaterialsBuffer supports only {MaxMaterialCount}. " +
                    "Rendering was stopped instead of silently substituting basic push-constant material values.");

            // The flag is read under the lock, and the lock is released before the blocking GPU
            // wait so other lock users are not stalled behind it.
            bool needsCompaction;
            lock (SyncRoot)
                needsCompaction = _capacityFallbackOccurred;

            if (!needsCompaction)
                return false;

            // Work submitted earlier may still read records at their current indices. Restarting
            // at index 0 before the GPU is idle would overwrite data still in use.
            backend.WaitForGpuIdle();

            // The buffer itself is kept, so descriptor sets bound to it stay valid. Only the
            // record count and the cache are discarded.
            lock (SyncRoot)
            {
                _recordCount = 0u;
                _capacityFallbackOccurred = false;
                _reportedCapacityFallback = false;
                Entries.Clear();
            }

            return true;
        }

        /// <summary>
        /// Same reset as above but without waiting. The caller must ensure the GPU no longer reads
        /// existing records, because the next request writes over index 0.
        /// </summary>
        internal static void ResetCachedRecordsAfterGpuIdle()
        {
            VulkanBackend? backend = Graphics.Vulkan;
            if (backend is null || !backend.IsFramePreparationSynchronized)
                throw new InvalidOperationException(
                    "MaterialsBuffer reset requires the pre-frame resource gate.");

            lock (SyncRoot)
            {
                _recordCount = 0u;
                _capacityFallbackOccurred = false;
                _reportedCapacityFallback = false;
                Entries.Clear();
            }
        }

        /// <summary>
        /// Result: 0 for a null definition, for one that NeedsExtendedMaterial rejects, or when the
        /// buffer is full; otherwise the record index plus one. Example: on an empty buffer the
        /// first new definition gets index 0 and reference 1, and a second texture context for it
        /// gets reference 2.
        /// </summary>
        internal static uint GetOrCreateMaterialReference(
            IwMaterialDefinition? definition,
            uint availableTextureMask,
            uint[]? textureIndices = null,
            ulong textureBindingIdentity = 0UL)
        {
            if (definition is null)
                return 0u;

            // The array must cover every GPU texture slot. Longer arrays are accepted; a null
            // array writes 0 for every texture index.
            if (textureIndices is not null &&
                textureIndices.Length < GpuMaterialTextureSlots.Count)
                throw new ArgumentException(
                    $"At least {GpuMaterialTextureSlots.Count} material texture indices are required.",
                    nameof(textureIndices));

            VulkanBackend? backend = Graphics.Vulkan;
            if (backend is null || !backend.IsFramePreparationSynchronized)
                throw new InvalidOperationException(
                    "Material records must be prepared through the pre-frame resource gate.");

            // Checked before the cache, so materials that need no extended data never use a slot
            // or a cache entry.
            if (!NeedsExtendedMaterial(definition))
                return 0u;

            lock (SyncRoot)
            {
                // Revision is captured once, inside the lock, and stored with the entry. After the
                // definition changes, a new record is appended, and the stale one stays in the
                // buffer until the next reset.
                long revision = definition.Revision;

                if (!Entries.TryGetValue(
                        definition,
                        out Dictionary<(ulong BindingIdentity, uint TextureMask), MaterialEntry>? perTextureContext))
                {
                    perTextureContext = new();
                    Entries.Add(definition, perTextureContext);
                }

                (ulong BindingIdentity, uint TextureMask) key =
                    (textureBindingIdentity, availableTextureMask);

                // A hit needs both the same texture context and an unchanged revision. Otherwise a
                // new record is appended and replaces this cache entry.
                if (perTextureContext.TryGetValue(key, out MaterialEntry existing) &&
                    existing.Revision == revision)
                {
                    return existing.MaterialReference;
                }

                // The buffer is created only on a cache miss that will write, so requests that hit
                // the cache or return 0 earlier allocate nothing.
                EnsureCreatedLocked();

                if (_recordCount >= MaxMaterialCount)
                {
                    // Existing pipelines and descriptor sets refer to the previously bound buffer.
                    // Replacing the allocation during a frame would leave those references invalid.
                    _capacityFallbackOccurred = true;

                    if (!_reportedCapacityFallback)
                        _reportedCapacityFallback = true;

                    // The frame continues without an extended record for this request; the flag
                    // set above makes the next frame-boundary call reset the buffer.
                    return 0u;
                }

                // The record is written before the count and cache change. If CreateRecord or
                // WriteRecord throws, the slot stays free and nothing points at it.
                uint recordIndex = _recordCount;
                GpuMaterialData record = CreateRecord(
                    definition,
                    availableTextureMask,
                    textureIndices);
                WriteRecord(recordIndex, in record);

                // Adding one keeps 0 free to mean "none": index 0 gives reference 1, and index
                // 16,383 gives 16,384.
                uint materialReference = recordIndex + 1u;
                _recordCount++;

                perTextureContext[key] = new MaterialEntry(
                    revision,
                    materialReference);

                return materialReference;
            }
        }

        /// <summary>
        /// Returns true if the definition has a texture in any GPU slot or differs from a plain
        /// default colour material. Being single-sided for rendering, illumination model 3, unlit,
        /// or an inverted normal-map green channel each count as extended.
        /// </summary>
        internal static bool NeedsExtendedMaterial(IwMaterialDefinition definition)
        {
            for (int gpuIndex = 0; gpuIndex < GpuMaterialTextureSlots.Count; gpuIndex++)
            {
                IwMaterialTextureSlot slot =
                    GpuMaterialTextureSlots.ToMaterialSlot(gpuIndex);

                if (definition.GetTexture(slot) is not null)
                    return true;
            }

            // Any property that CreateRecord or BuildFeatureFlags reads must also be tested here.
            // If it is not, a definition whose only change is that property gets reference 0, and
            // the value never reaches the GPU.
            return definition.MaterialType != IwMaterialType.Color ||
                   definition.MaterialFinish != IwMaterialFinish.Default ||
                   definition.BaseColorFactor.HasValue ||
                   definition.IlluminationModel == 3 ||
                   definition.SpecularExponent.HasValue ||
                   definition.SpecularColor.HasValue ||
                   definition.SpecularFactor.HasValue ||
                   definition.SpecularColorFactor.HasValue ||
                   definition.RoughnessFactor.HasValue ||
                   definition.MetallicFactor.HasValue ||
                   definition.AmbientOcclusionStrength.HasValue ||
                   definition.EmissiveColor.HasValue ||
                   definition.EmissiveFactor.HasValue ||
                   definition.EmissiveStrength.HasValue ||
                   definition.TransparencyFactor.HasValue ||
                   definition.AlphaMode != IwGltfAlphaMode.Opaque ||
                   definition.AlphaCutoff.HasValue ||
                   !definition.ResolveDoubleSidedForRendering() ||
                   definition.NormalScale.HasValue ||
                   definition.DisplacementDistance.HasValue ||
                   definition.IndexOfRefraction.HasValue ||
                   definition.TransmissionFilter.HasValue ||
                   definition.ClearcoatFactor.HasValue ||
                   definition.ClearcoatRoughnessFactor.HasValue ||
                   definition.ClearcoatNormalScale.HasValue ||
                   definition.TransmissionFactor.HasValue ||
                   definition.VolumeThicknessFactor.HasValue ||
                   definition.VolumeAttenuationDistance.HasValue ||
                   definition.VolumeAttenuationColor.HasValue ||
                   definition.Dispersion.HasValue ||
                   definition.SheenColorFactor.HasValue ||
                   definition.SheenRoughnessFactor.HasValue ||
                   definition.IridescenceFactor.HasValue ||
                   definition.IridescenceIndexOfRefraction.HasValue ||
                   definition.IridescenceThicknessMinimum.HasValue ||
                   definition.IridescenceThicknessMaximum.HasValue ||
                   definition.AnisotropyStrength.HasValue ||
                   definition.AnisotropyRotation.HasValue ||
                   definition.CarPaintFlakeSize.HasValue ||
                   definition.CarPaintFlakeDensity.HasValue ||
                   definition.CarPaintFlakeStrength.HasValue ||
                   definition.CarPaintFlakeColor.HasValue ||
                   definition.Unlit ||
                   definition.NormalMapGreenChannelInverted;
        }

        /// <summary>
        /// An explicit non-opaque alpha mode wins. An opaque one becomes Blend when an opacity
        /// texture exists, or when the transparency factor is above 0 and no linear base-colour
        /// factor is set. Example: TransparencyFactor 0.3 with no BaseColorFactor gives Blend; the
        /// same with BaseColorFactor set stays Opaque; a NaN factor clamps to 0 and stays Opaque.
        /// </summary>
        internal static IwGltfAlphaMode ResolveEffectiveAlphaMode(IwMaterialDefinition definition)
        {
            if (definition.AlphaMode != IwGltfAlphaMode.Opaque)
                return definition.AlphaMode;

            bool transparencyAuthored =
                (!definition.BaseColorFactor.HasValue &&
                 Clamp01(definition.TransparencyFactor ?? 0d) > 0d) ||
                definition.OpacityTexture is not null;

            return transparencyAuthored
                ? IwGltfAlphaMode.Blend
                : IwGltfAlphaMode.Opaque;
        }

        /// <summary>
        /// Opaque materials always report 1, whatever the resolved opacity. Otherwise the resolved
        /// opacity is clamped to 0..1, and a non-finite value becomes 0.
        /// </summary>
        internal static float ResolveMaterialOpacity(IwMaterialDefinition definition)
        {
            if (ResolveEffectiveAlphaMode(definition) == IwGltfAlphaMode.Opaque)
                return 1f;

            return Clamp01(definition.ResolveValues().Opacity);
        }

        /// <summary>
        /// Releases the buffer only if a backend still exists, but always clears the state, so the
        /// next request or RequireBufferInfo allocates a fresh buffer. It does not wait for the GPU
        /// itself.
        /// </summary>
        internal static void Destroy()
        {
            lock (SyncRoot)
            {
                if (_bufferInfo is not null && Graphics.Vulkan is not null)
                    Graphics.Vulkan.DeleteBuffer(_bufferInfo);

                _bufferInfo = null;
                _recordCount = 0u;
                _capacityFallbackOccurred = false;
                _reportedCapacityFallback = false;
                Entries.Clear();
            }
        }

        /// <summary>
        /// Builds one record from the definition without touching the buffer or the lock. Values
        /// pass through Clamp01, NonNegative or Finite, so NaN and infinities become fallbacks;
        /// only attenuation distance may be +Infinity. When a factor is unset but its texture is
        /// available, the factor defaults to 1 so the texture is not multiplied by 0.
        /// </summary>
        internal static GpuMaterialData CreateRecord(
            IwMaterialDefinition definition,
            uint availableTextureMask,
            uint[]? textureIndices)
        {
            IwResolvedMaterialValues resolved = definition.ResolveValues();
            // Authored mask: textures the definition has. The available mask is the set of
            // textures actually supplied. The first is stored in TextureIndices5.w and the second
            // in Meta.y.
            uint authoredMask = BuildAuthoredTextureMask(definition);
            GpuMaterialFeatureFlags flags = BuildFeatureFlags(definition, resolved);

            // Microfacet subsurface and car paint share the CarPaint shading model and a default
            // index of refraction of 1.52 instead of 1.5.
            bool subsurfaceNormalization =
                definition.MaterialType == IwMaterialType.MicrofacetSubsurface ||
                definition.MaterialType == IwMaterialType.CarPaint;

            // Unlit takes priority over the material type.
            GpuMaterialShadingModel shadingModel =
                definition.Unlit
                    ? GpuMaterialShadingModel.Unlit
                    : subsurfaceNormalization
                        ? GpuMaterialShadingModel.CarPaint
                        : GpuMaterialShadingModel.StandardPbr;

            IwGltfAlphaMode effectiveAlphaMode =
                ResolveEffectiveAlphaMode(definition);

            // A linear SpecularColorFactor is used as is; an sRGB SpecularColor is converted; the
            // default is white. Example: an sRGB component of 0.5 becomes ((0.5 + 0.055) /
            // 1.055)^2.4 ≈ 0.214.
            IwVector3d specular =
                definition.SpecularColorFactor is not null
                    ? definition.SpecularColorFactor.Value
                    : SrgbToLinear(definition.SpecularColor ??
                        new IwVector3d(1d, 1d, 1d));

            // Same priority for the attenuation colour: the linear volume colour first, then the
            // sRGB transmission filter converted to linear, then white.
            IwVector3d attenuationColor =
                definition.VolumeAttenuationColor is not null
                    ? definition.VolumeAttenuationColor.Value
                    : SrgbToLinear(
                        definition.TransmissionFilter ??
                        new IwVector3d(1d, 1d, 1d));

            // Priority order: linear EmissiveFactor, then sRGB EmissiveColor, then white when an
            // emissive texture is available so the texture shows unscaled, else black.
            IwVector3d emission =
                definition.EmissiveFactor is not null
                    ? definition.EmissiveFactor.Value
                    : definition.EmissiveColor is not null
                        ? SrgbToLinear(definition.EmissiveColor.Value)
                        : IsTextureAvailable(
                            availableTextureMask,
                            GpuMaterialTextureSlot.Emissive)
                            ? new IwVector3d(1d, 1d, 1d)
                            : new IwVector3d(0d, 0d, 0d);

            bool hasClearcoatTexture =
                IsTextureAvailable(availableTextureMask, GpuMaterialTextureSlot.Clearcoat);

            bool hasClearcoatRoughnessTexture =
                IsTextureAvailable(availableTextureMask, GpuMaterialTextureSlot.ClearcoatRoughness);

            bool hasTransmissionTexture =
                IsTextureAvailable(availableTextureMask, GpuMaterialTextureSlot.Transmission);

            bool hasVolumeTexture =
                IsTextureAvailable(availableTextureMask, GpuMaterialTextureSlot.VolumeThickness);

            bool hasSheenColorTexture =
                IsTextureAvailable(availableTextureMask, GpuMaterialTextureSlot.SheenColor);

            bool hasSheenRoughnessTexture =
                IsTextureAvailable(availableTextureMask, GpuMaterialTextureSlot.SheenRoughness);

            bool hasIridescenceTexture =
                IsTextureAvailable(availableTextureMask, GpuMaterialTextureSlot.Iridescence);

            bool hasAnisotropyTexture =
                IsTextureAvailable(availableTextureMask, GpuMaterialTextureSlot.Anisotropy);

            // Without a factor, an available sheen-colour texture gets a white multiplier; with
            // neither, sheen colour is black.
            IwVector3d sheenColor =
                definition.SheenColorFactor is not null
                    ? definition.SheenColorFactor.Value
                    : hasSheenColorTexture
                        ? new IwVector3d(1d, 1d, 1d)
                        : new IwVector3d(0d, 0d, 0d);

            bool carPaint =
                definition.MaterialType == IwMaterialType.CarPaint;

            // An explicit flake colour wins. Otherwise car paint gets a slightly bluish white, and
            // every other material type gets plain white.
            IwVector3d flakeColor =
                definition.CarPaintFlakeColor is not null
                    ? definition.CarPaintFlakeColor.Value
                    : carPaint
                        ? new IwVector3d(0.9, 0.95, 1d)
                        : new IwVector3d(1d, 1d, 1d);

            GpuMaterialData result = new();

            // Flags, available texture mask, shading model and effective alpha mode are packed as
            // four uints for the shader.
            result.Meta = new GpuUInt4(
                (uint)flags,
                availableTextureMask,
                (uint)shadingModel,
                (uint)effectiveAlphaMode);

            // Metallic, roughness and AO strength are clamped to 0..1. A non-finite normal scale
            // becomes 1.
            result.Pbr = new Vector4(
                (float)Clamp01(resolved.Metallic),
                (float)Clamp01(resolved.Roughness),
                Finite(resolved.NormalScale, 1d),
                (float)Clamp01(resolved.AmbientOcclusionStrength));

            result.Emission = new Vector4(
                NonNegative(emission.x),
                NonNegative(emission.y),
                NonNegative(emission.z),
                NonNegative(resolved.EmissiveStrength));

            result.Specular = new Vector4(
                NonNegative(specular.x),
                NonNegative(specular.y),
                NonNegative(specular.z),
                Clamp01(definition.SpecularFactor ?? 1d));

            // Index of refraction is kept at 1 or above, and NaN falls back to the type default.
            // Example: 0.8 becomes 1.0, and unset car paint gets 1.52.
            result.Surface = new Vector4(
                MathF.Max(1f, Finite(
                    definition.IndexOfRefraction ??
                    (subsurfaceNormalization ? 1.52 : 1.5),
                    subsurfaceNormalization ? 1.52 : 1.5)),
                (float)Clamp01(resolved.AlphaCutoff),
                Finite(resolved.DisplacementDistance, 0d),
                NonNegative(definition.Dispersion ?? 0d));

            // Each factor is unset → 1 if its texture is available, else 0, then clamped. The
            // clearcoat normal scale defaults to 1.
            result.ClearcoatTransmission = new Vector4(
                (float)Clamp01(definition.ClearcoatFactor ?? (hasClearcoatTexture ? 1d : 0d)),
                (float)Clamp01(definition.ClearcoatRoughnessFactor ?? (hasClearcoatRoughnessTexture ? 1d : 0d)),
                Finite(definition.ClearcoatNormalScale ?? 1d, 1d),
                (float)Clamp01(definition.TransmissionFactor ?? (hasTransmissionTexture ? 1d : 0d)));

            // The colour is clamped to 0..1; thickness only to 0 or above, with a unit default
            // when a thickness texture is available.
            result.Volume = new Vector4(
                (float)Clamp01(attenuationColor.x),
                (float)Clamp01(attenuationColor.y),
                (float)Clamp01(attenuationColor.z),
                NonNegative(definition.VolumeThicknessFactor ?? (hasVolumeTexture ? 1d : 0d)));

            // Kept apart because it is the one value allowed to reach the GPU as +Infinity.
            float attenuationDistance =
                ResolveAttenuationDistance(definition.VolumeAttenuationDistance);

            result.AdvancedScalars = new Vector4(
                attenuationDistance,
                (float)Clamp01(definition.SheenRoughnessFactor ?? (hasSheenRoughnessTexture ? 1d : 0d)),
                (float)Clamp01(definition.AnisotropyStrength ?? (hasAnisotropyTexture ? 1d : 0d)),
                Finite(definition.AnisotropyRotation ?? 0d, 0d));

            // Sheen.w carries material opacity, not a sheen value: 1 for opaque materials,
            // otherwise the clamped resolved opacity.
            result.Sheen = new Vector4(
                NonNegative(sheenColor.x),
                NonNegative(sheenColor.y),
                NonNegative(sheenColor.z),
                ResolveMaterialOpacity(definition));

            // Defaults when unset: IOR 1.3 and a thickness range of 100 to 400. The factor
            // defaults to 1 only when an iridescence texture is available.
            result.Iridescence = new Vector4(
                (float)Clamp01(definition.IridescenceFactor ?? (hasIridescenceTexture ? 1d : 0d)),
                NonNegative(definition.IridescenceIndexOfRefraction ?? 1.3d),
                NonNegative(definition.IridescenceThicknessMinimum ?? 100d),
                NonNegative(definition.IridescenceThicknessMaximum ?? 400d));

            // Flake size, density and strength default to 0.2, 0.35 and 0.65 for car paint and 0
            // otherwise; w is written as 0.
            result.CarPaint = new Vector4(
                (float)Clamp01(definition.CarPaintFlakeSize ?? (carPaint ? 0.2d : 0d)),
                (float)Clamp01(definition.CarPaintFlakeDensity ?? (carPaint ? 0.35d : 0d)),
                (float)Clamp01(definition.CarPaintFlakeStrength ?? (carPaint ? 0.65d : 0d)),
                0f);

            result.CarPaintFlakeColor = new Vector4(
                (float)Clamp01(flakeColor.x),
                (float)Clamp01(flakeColor.y),
                (float)Clamp01(flakeColor.z),
                1f);

            // GPU texture slots 0 to 20 fill TextureIndices0 to TextureIndices5 in order, four per
            // vector; slot n sits in vector n / 4, component n % 4.
            result.TextureIndices0 = new GpuUInt4(
                GetTextureIndex(textureIndices, 0),
                GetTextureIndex(textureIndices, 1),
                GetTextureIndex(textureIndices, 2),
                GetTextureIndex(textureIndices, 3));

            result.TextureIndices1 = new GpuUInt4(
                GetTextureIndex(textureIndices, 4),
                GetTextureIndex(textureIndices, 5),
                GetTextureIndex(textureIndices, 6),
                GetTextureIndex(textureIndices, 7));

            result.TextureIndices2 = new GpuUInt4(
                GetTextureIndex(textureIndices, 8),
                GetTextureIndex(textureIndices, 9),
                GetTextureIndex(textureIndices, 10),
                GetTextureIndex(textureIndices, 11));

            result.TextureIndices3 = new GpuUInt4(
                GetTextureIndex(textureIndices, 12),
                GetTextureIndex(textureIndices, 13),
                GetTextureIndex(textureIndices, 14),
                GetTextureIndex(textureIndices, 15));

            result.TextureIndices4 = new GpuUInt4(
                GetTextureIndex(textureIndices, 16),
                GetTextureIndex(textureIndices, 17),
                GetTextureIndex(textureIndices, 18),
                GetTextureIndex(textureIndices, 19));

            // The last vector holds slot 20, two zeros, and the authored texture mask.
            result.TextureIndices5 = new GpuUInt4(
                GetTextureIndex(textureIndices, 20),
                0u,
                0u,
                authoredMask);

            return result;
        }

        /// <summary>
        /// Presence-based features (clearcoat, sheen, and the *Value flags) set their flag when
        /// anything is authored, even 0. Transmission, volume, iridescence, anisotropy and
        /// dispersion need a positive factor or a texture. Example: ClearcoatFactor 0 still sets
        /// Clearcoat, but TransmissionFactor 0 with no texture leaves Transmission clear.
        /// </summary>
        private static GpuMaterialFeatureFlags BuildFeatureFlags(
            IwMaterialDefinition definition,
            in IwResolvedMaterialValues resolved)
        {
            GpuMaterialFeatureFlags result = GpuMaterialFeatureFlags.None;

            if (resolved.DoubleSided)
                result |= GpuMaterialFeatureFlags.DoubleSided;

            if (definition.Unlit)
                result |= GpuMaterialFeatureFlags.Unlit;

            if (definition.NormalMapGreenChannelInverted)
                result |= GpuMaterialFeatureFlags.NormalMapGreenChannelInverted;

            if (definition.ClearcoatFactor.HasValue ||
                definition.ClearcoatRoughnessFactor.HasValue ||
                definition.ClearcoatNormalScale.HasValue ||
                definition.ClearcoatTexture is not null ||
                definition.ClearcoatRoughnessTexture is not null ||
                definition.ClearcoatNormalTexture is not null)
                result |= GpuMaterialFeatureFlags.Clearcoat;

            if (definition.TransmissionFactor.GetValueOrDefault() > 0d ||
                definition.TransmissionTexture is not null)
                result |= GpuMaterialFeatureFlags.Transmission;

            if (definition.VolumeThicknessFactor.GetValueOrDefault() > 0d ||
                definition.VolumeThicknessTexture is not null)
                result |= GpuMaterialFeatureFlags.Volume;

            if (definition.SheenColorFactor.HasValue ||
                definition.SheenColorTexture is not null ||
                definition.SheenRoughnessFactor.HasValue ||
                definition.SheenRoughnessTexture is not null)
                result |= GpuMaterialFeatureFlags.Sheen;

            if (definition.IridescenceFactor.GetValueOrDefault() > 0d ||
                definition.IridescenceTexture is not null)
                result |= GpuMaterialFeatureFlags.Iridescence;

            if (definition.AnisotropyStrength.GetValueOrDefault() > 0d ||
                definition.AnisotropyTexture is not null)
                result |= GpuMaterialFeatureFlags.Anisotropy;

            if (definition.Dispersion.GetValueOrDefault() > 0d)
                result |= GpuMaterialFeatureFlags.Dispersion;

            // A linear base-colour factor also marks the back colour as linear, unless the
            // definition has its own back-face colour.
            if (definition.BaseColorFactor.HasValue)
            {
                result |= GpuMaterialFeatureFlags.BaseColorLinear;

                if (definition.BackFaceColor is null)
                    result |= GpuMaterialFeatureFlags.BackColorLinear;
            }

            // Illumination model 3 counts as an authored metallic value, and a specular exponent
            // counts as an authored roughness value.
            if (definition.MetallicFactor.HasValue ||
                definition.IlluminationModel == 3)
                result |= GpuMaterialFeatureFlags.MetallicValue;

            if (definition.RoughnessFactor.HasValue ||
                definition.SpecularExponent.HasValue)
                result |= GpuMaterialFeatureFlags.RoughnessValue;

            if (definition.NormalScale.HasValue)
                result |= GpuMaterialFeatureFlags.NormalScaleValue;

            if (definition.AmbientOcclusionStrength.HasValue)
                result |= GpuMaterialFeatureFlags.AmbientOcclusionStrengthValue;

            if (definition.EmissiveFactor.HasValue ||
                definition.EmissiveColor.HasValue ||
                definition.EmissiveStrength.HasValue)
                result |= GpuMaterialFeatureFlags.EmissiveValue;

            if (definition.SpecularFactor.HasValue ||
                definition.SpecularColorFactor.HasValue ||
                definition.SpecularColor.HasValue)
                result |= GpuMaterialFeatureFlags.SpecularValue;

            if (definition.DisplacementDistance.HasValue)
                result |= GpuMaterialFeatureFlags.DisplacementDistanceValue;

            if (definition.CarPaintFlakeSize.HasValue ||
                definition.CarPaintFlakeDensity.HasValue ||
                definition.CarPaintFlakeStrength.HasValue ||
                definition.CarPaintFlakeColor.HasValue)
                result |= GpuMaterialFeatureFlags.CarPaintValue;

            return result;
        }

        /// <summary>
        /// Sets the bit GetBit returns for each GPU slot whose mapped material slot has a texture.
        /// This uses the same slot walk as the texture test in NeedsExtendedMaterial.
        /// </summary>
        private static uint BuildAuthoredTextureMask(IwMaterialDefinition definition)
        {
            uint result = 0u;

            for (int gpuIndex = 0; gpuIndex < GpuMaterialTextureSlots.Count; gpuIndex++)
            {
                IwMaterialTextureSlot slot =
                    GpuMaterialTextureSlots.ToMaterialSlot(gpuIndex);

                if (definition.GetTexture(slot) is not null)
                    result |= GpuMaterialTextureSlots.GetBit(gpuIndex);
            }

            return result;
        }

        private static bool IsTextureAvailable(
            uint availableTextureMask,
            GpuMaterialTextureSlot slot)
        {
            // Slots are tested by their enum value as the GPU index, so the slot enum order must
            // match the GpuMaterialTextureSlots bit layout.
            return (availableTextureMask & GpuMaterialTextureSlots.GetBit((int)slot)) != 0u;
        }

        /// <summary>
        /// A null array yields 0 for every slot. A non-null array shorter than the highest index
        /// read throws, so direct callers of CreateRecord need the same length as
        /// GetOrCreateMaterialReference checks.
        /// </summary>
        private static uint GetTextureIndex(uint[]? textureIndices, int gpuIndex)
        {
            return textureIndices is null ? 0u : textureIndices[gpuIndex];
        }

        /// <summary>
        /// Caller must hold SyncRoot. The offset is index × 288 with overflow checking; the last
        /// slot, 16,383, starts at byte 4,718,304. Example: index 2 writes bytes 576 to 863.
        /// </summary>
        private static unsafe void WriteRecord(uint index, in GpuMaterialData record)
        {
            BufferInfo? buffer = _bufferInfo;
            if (buffer is null)
                throw new InvalidOperationException("MaterialsBuffer is not initialized.");

            int byteOffset = checked((int)(index * RecordSizeBytes));
            byte* destination = buffer.Allocation.MappedPointer + byteOffset;

            // The in parameter cannot have its address taken directly, so a local copy provides a
            // pointer for MemoryCopy.
            GpuMaterialData copy = record;
            System.Buffer.MemoryCopy(
                &copy,
                destination,
                RecordSizeBytes,
                RecordSizeBytes);
        }

        /// <summary>
        /// Non-finite input becomes 0, and the rest is clamped. Example: 1.7 gives 1, −0.2 gives 0,
        /// NaN gives 0.
        /// </summary>
        private static float Clamp01(double value)
        {
            if (!double.IsFinite(value))
                return 0f;

            return (float)Math.Clamp(value, 0d, 1d);
        }

        /// <summary>
        /// Non-finite input, including +Infinity, becomes 0. Finite values are capped at
        /// float.MaxValue so the float cast cannot produce infinity.
        /// </summary>
        private static float NonNegative(double value)
        {
            if (!double.IsFinite(value))
                return 0f;

            return (float)Math.Min(float.MaxValue, Math.Max(0d, value));
        }

        private static IwVector3d SrgbToLinear(IwVector3d color)
        {
            return new IwVector3d(
                SrgbToLinear(color.x),
                SrgbToLinear(color.y),
                SrgbToLinear(color.z));
        }

        /// <summary>
        /// Piecewise sRGB-to-linear curve, after negatives and non-finite values become 0. Example:
        /// 0.04 is in the linear segment and gives 0.04 / 12.92 ≈ 0.0031; 1 gives 1.
        /// </summary>
        private static double SrgbToLinear(double value)
        {
            value = double.IsFinite(value) ? Math.Max(0d, value) : 0d;

            return value <= 0.04045d
                ? value / 12.92d
                : Math.Pow((value + 0.055d) / 1.055d, 2.4d);
        }

        /// <summary>
        /// Unset, +Infinity, NaN, −Infinity, zero and negative values all become +Infinity, treated
        /// as no distance limit. Finite positive values are capped at float.MaxValue, so 1e300
        /// gives float.MaxValue and 2.5 stays 2.5.
        /// </summary>
        private static float ResolveAttenuationDistance(double? value)
        {
            if (value is null || double.IsPositiveInfinity(value.Value))
                return float.PositiveInfinity;

            if (!double.IsFinite(value.Value) || value.Value <= 0d)
                return float.PositiveInfinity;

            return (float)Math.Min(float.MaxValue, value.Value);
        }

        /// <summary>
        /// Non-finite input takes the fallback, and the result is clamped to the float range so the
        /// cast stays finite.
        /// </summary>
        private static float Finite(double value, double fallback)
        {
            double result = double.IsFinite(value) ? value : fallback;
            return (float)Math.Clamp(result, float.MinValue, float.MaxValue);
        }

        /// <summary>
        /// Cache value: the definition revision the record was written from, and the 1-based
        /// reference to that record.
        /// </summary>
        private readonly record struct MaterialEntry(
            long Revision,
            uint MaterialReference);
    }
}
