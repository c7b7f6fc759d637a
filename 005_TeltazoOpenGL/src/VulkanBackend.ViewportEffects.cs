/*
 * Prepares and composites ray-traced viewport effects: ambient occlusion, ground shadows,
 * reflections and surface shadows. PrepareViewportEffectsFrame runs once per frame and makes the
 * main decision. It checks whether tracing is wanted and possible, snapshots the scene and camera,
 * and hashes them into a key. When the controller's generation changes, it queues an
 * EffectsRequest for a background worker and wakes that worker. Finished results arrive in
 * state.Ready and are promoted to Displayed, then faded in. The ground composite is prepared so
 * that DrawViewportEffectsGround can record it later in the same frame. EffectsState.Sync guards
 * all request and result fields shared with the worker, and StopViewportEffectsWorkers followed by
 * DisposeViewportEffectsResources tears everything down.
 */
using Avalonia.Threading;
using Silk.NET.Vulkan;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL;

public unsafe partial class VulkanBackend
{
    #region Ray-traced viewport effects

    /// <summary>
    /// Must run before DrawViewportEffectsGround in a frame, because it sets _drawViewportGround
    /// and _viewportCompositeConstants, which the draw call only reads.
    /// </summary>
    private void PrepareViewportEffectsFrame()
    {
        // On a lost device nothing is drained, submitted or rebound; the ground draw is switched
        // off and everything else is left untouched.
        if (IsDeviceLost)
        {
            _drawViewportGround = false;
            return;
        }
        // Results and requests retired since the last frame are freed here on the render thread,
        // before any new frame work begins.
        while (_retiredViewportEffects.TryDequeue(out IDisposable retired))
            retired.Dispose();

        // The ground draw is reset every frame and only turned back on at the end of a successful
        // composite preparation.
        _drawViewportGround = false;
        EffectsState state = _currentEffects;
        // With no active state, or while workers are being stopped, only the AO and shadow
        // descriptors are refreshed, so shaders still see valid buffers.
        if (state is null || _viewportEffectsStopping)
        {
            UpdateViewportAoBinding();
            return;
        }

        try
        {
            ViewportEffectsOptions options;
            bool paused;
            bool rayTracingRequested;
            bool rayTracingAvailable;
            // Options and the interaction flags are read under the lock because the worker and UI
            // code change them concurrently.
            lock (state.Sync)
            {
                options = state.Options;
                paused = state.Interacting || _viewportLayoutPending || ViewportAnimationMoving;
            }
            rayTracingRequested = options.WantsRayTracing;
            rayTracingAvailable = _rayTracingSupported && !_rayTracingEnabled;
            // The controller gets key 0 and supported=false here, so pending work is dropped.
            // Scene snapshots are kept when tracing is merely paused, so they can be reused once
            // interaction ends, and cleared otherwise.
            if (!rayTracingRequested || !rayTracingAvailable || paused)
            {
                lock (state.Sync)
                {
                    state.Controller.UpdateState(0, options, false, 0);
                    ClearEffectsRequest(state);
                    if (!rayTracingRequested || !rayTracingAvailable)
                        state.SceneSnapshots.Clear();
                    // Status precedence: not requested (which reports the raster SSAO fallback
                    // only if it was asked for), then paused, then unavailable.
                    state.Status = !rayTracingRequested
                        ? state.RasterAoRequested
                            ? SsaoEnabled ? "Raster SSAO fallback active." : "Raster SSAO fallback is unavailable."
                            : "Disabled"
                        : paused ? "Paused during interaction"
                        : "Hardware ray-traced viewport effects are unavailable in this rendering mode/device.";
                }
            }
            else if (Graphics.HasActiveSection &&
                     Graphics.ActiveSectionDescription.SectioningActive &&
                     Graphics.ActiveSectionDescription.SectionShowCutaway)
            {
                // Clearing LastKey here means an exception on a later frame does not record this
                // state's key as a failure.
                lock (state.Sync)
                {
                    state.LastKey = 0;
                    state.Controller.UpdateState(0, options, false, 0);
                    ClearEffectsRequest(state);
                    state.Status = "Ray-traced viewport effects are unavailable while section caps require an equivalent ray representation.";
                }
            }
            else
            {
                // The camera capture also pushes view, projection, palette, HDRI and section
                // planes into VulkanPipelineMaster, so it must come before the drawables are read.
                float[] camera = CaptureEffectsCamera();
                ShaderIBMesh[] drawables = VulkanPipelineMaster.GetSceneDrawables().ToArray();
                VulkanRtSceneSnapshot scene = state.SceneSnapshots.CaptureOrReuse(drawables, false);
                HashSet<BuiltInVulkanEffects> effects = drawables
                    .SelectMany(static mesh => mesh.Subsets)
                    .Where(static subset => subset.Visible)
                    .Select(static subset => subset.Effect)
                    .ToHashSet();
                // Lighting mode is picked by precedence over the visible subsets' effects: HDRI
                // gives 2, Phong 1, Oren-Nayar materials 0, plain Oren-Nayar 3, anything else 0.
                // For example, a scene mixing Phong and HDRI subsets gets 2.
                uint lighting = effects.Contains(BuiltInVulkanEffects.HDRI) ? 2u :
                    effects.Contains(BuiltInVulkanEffects.Phong) ? 1u :
                    effects.Contains(BuiltInVulkanEffects.OrenNayerMaterials) ||
                    effects.Contains(BuiltInVulkanEffects.OrenNayerMaterialsTransparent) ? 0u :
                    effects.Contains(BuiltInVulkanEffects.OrenNayer) ||
                    effects.Contains(BuiltInVulkanEffects.OrenNayerTransparent) ? 3u : 0u;
                // Textured scenes are supported only when the device offers bindless material
                // textures; a scene without geometry is never supported.
                bool supported = scene.IsSupported && scene.HasGeometry &&
                    (!scene.HasTextures || SupportsBindlessMaterialTextures);
                // The key changes whenever scene revision, camera data, lighting, swapchain size,
                // texture epoch or HDRI views change, and that change is what drives a new
                // controller generation.
                ulong key = EffectsKey(
                    scene.Revision, camera, lighting,
                    _swapchainExtent.Width, _swapchainExtent.Height);
                lock (state.Sync)
                {
                    state.LastKey = key;
                    // A key that failed before with the same tracing options is treated as
                    // unsupported, so the failing work is not retried every frame until the key or
                    // the options change.
                    bool failed = state.FailureKey == key && state.FailureOptions?.TracingOptions == options.TracingOptions;
                    supported &= !failed;
                    // The holdoff is how far now is past 500 ms before the animation idle
                    // deadline, clamped to 0–10000 ms. For example, with idleUntil = now + 200 it
                    // is now − (now − 300) = 300. It applies only to the first update after an
                    // animation resume.
                    int resumeHoldoff = state.AnimationResumePending
                        ? (int)Math.Clamp(
                            Environment.TickCount64 - (
                                Volatile.Read(ref _viewportAnimationIdleUntil) - 500),
                            0L, 10000L)
                        : 0;
                    state.Controller.UpdateState(key, options, supported, resumeHoldoff);
                    state.AnimationResumePending = false;
                    // When unsupported because of a recorded failure, the status set by the catch
                    // block is kept and not overwritten.
                    if (!supported)
                    {
                        ClearEffectsRequest(state);
                        if (!failed)
                            state.Status = scene.UnsupportedReason ??
                                (!scene.HasGeometry
                                    ? "No visible model surfaces"
                                    : "Textured RT effects require descriptor indexing on this device.");
                    }
                    else if (state.Request?.Generation != state.Controller.Generation)
                    {
                        // The old request and any unshown Ready result belong to an outdated
                        // generation and are released before replacement.
                        ClearEffectsRequest(state);
                        ViewportEffectsUniform uniform = CreateEffectsUniform(
                            scene, camera, options, lighting, (uint)state.Controller.Generation);
                        EffectsDispatchRegion dispatchRegion = ComputeEffectsObjectRegion(
                            in uniform, scene.Minimum, scene.Maximum);
                        // The fallback texture fills any material or environment slot that has no
                        // ready image, so every descriptor entry stays valid.
                        DescriptorImageInfo fallback = CaptureEffectsFallback();
                        DescriptorImageInfo[] materials = VulkanGlobalMaterialTextures.CaptureForRayTracing(
                            CaptureMaterialTextureIndices(scene.Materials), fallback);
                        DescriptorImageInfo[] environment = CaptureEffectsEnvironment(fallback);
                        state.Request = new EffectsRequest(
                            this, scene, camera, materials, environment, uniform,
                            dispatchRegion, state.Controller.Generation, options);
                        state.Status = "Waiting for viewport to become idle";
                        // At most one worker task runs per state; it is restarted only if it has
                        // never started or has finished.
                        if (state.Worker is null || state.Worker.IsCompleted)
                            state.Worker = Task.Run(() => RunViewportEffectsWorker(state));
                        // Release happens only when the count is zero, so several requests before
                        // the worker wakes leave at most one pending signal.
                        if (state.Wake.CurrentCount == 0) state.Wake.Release();
                    }
                }
            }

            lock (state.Sync)
            {
                // The fade is zeroed first so that any exit before it is recomputed leaves no
                // partial fade.
                state.FrameFadeAmount = 0f;
                // A displayed result from an older generation is dropped immediately, so stale
                // effects never show over a changed view.
                if (state.Displayed is not null &&
                    state.Displayed.Generation != (uint)state.Controller.Generation)
                {
                    state.Displayed.Dispose();
                    state.Displayed = null;
                }
                if (state.Ready is not null)
                {
                    // A finished result is promoted only when it matches the current generation
                    // and the controller still has a valid result; otherwise it is discarded.
                    // Promotion restarts the fade timer.
                    if (state.Ready.Generation == (uint)state.Controller.Generation &&
                        state.Controller.HasValidResult)
                    {
                        state.Displayed?.Dispose();
                        state.Displayed = state.Ready;
                        state.FadeStartedAt = Stopwatch.GetTimestamp();
                    }
                    else
                    {
                        state.Ready.Dispose();
                    }
                    state.Ready = null;
                }

                // Fade amount is computed from FadeStartedAt; the repaint call keeps frames coming
                // while the fade is still in progress.
                state.FrameFadeAmount = CompletedEffectsFadeAmount(state);
                QueueCompletedEffectsFadeRepaint(state);

                VulkanViewportEffectsResult result = state.Displayed;
                // The ground composite is drawn only for a displayed result, outside interaction,
                // and only when ground shadows or reflections are traced.
                if (result is not null && !state.Interacting &&
                    (state.Options.TraceGroundShadows ||
                     state.Options.TraceGroundReflections))
                {
                    // The compositor is created lazily on first use and kept until resource
                    // disposal.
                    _viewportCompositor ??= new VulkanViewportEffectsCompositor(this);
                    Graphics.GetBackgroundColor(out IwVector3f bottom, out IwVector3f top);
                    // Shadow and reflection strengths are scaled by the current fade, so a new
                    // result blends in from zero. The fourth Controls component tells the shader
                    // whether the swapchain is sRGB.
                    _viewportCompositeConstants = new ViewportEffectsCompositePushConstants
                    {
                        BottomColor = new System.Numerics.Vector4(bottom.x, bottom.y, bottom.z, 0),
                        TopColor = new System.Numerics.Vector4(top.x, top.y, top.z, 1),
                        Controls = new System.Numerics.Vector4(
                            (float)state.Options.ShadowAmount * state.FrameFadeAmount,
                            (float)state.Options.ReflectionAmount * state.FrameFadeAmount,
                            1,
                            UsesSrgbSwapchain ? 1f : 0f),
                        Dimensions = new GpuUInt4(
                            _swapchainExtent.Width, _swapchainExtent.Height,
                            result.Generation, EffectsFlags(state.Options)),
                        ShadowColor = new System.Numerics.Vector4(
                            state.Options.ShadowColor.RF,
                            state.Options.ShadowColor.GF,
                            state.Options.ShadowColor.BF,
                            1)
                    };
                    // Prepare receives the constants by ref, so it may adjust them before
                    // DrawViewportEffectsGround reads the same field.
                    _viewportCompositor.Prepare(result.Ground, ref _viewportCompositeConstants);
                    _drawViewportGround = true;
                }
            }
        }
        catch (Exception exception)
        {
            // Any failure records the current key and options, which the support check uses to
            // block the same work on later frames. It also drops the displayed result and the
            // pending work.
            lock (state.Sync)
            {
                state.FailureKey = state.LastKey;
                state.FailureOptions = state.Options;
                state.Controller.UpdateState(0, state.Options, false, 0);
                ClearEffectsRequest(state);
                state.Status = "Ray-traced effects paused: " + exception.Message;
                state.Displayed?.Dispose();
                state.Displayed = null;
                state.FrameFadeAmount = 0f;
            }
        }
        // Descriptors are refreshed on every exit path except device loss.
        UpdateViewportAoBinding();
    }

    /// <summary>
    /// Callers hold state.Sync; this drops both the queued request and any finished but unshown
    /// result.
    /// </summary>
    private static void ClearEffectsRequest(EffectsState state)
    {
        state.Request?.Dispose();
        state.Request = null;
        if (state.Ready is not null)
        {
            state.Ready.Dispose();
            state.Ready = null;
        }
    }

    /// <summary>
    /// Rebinds the AO and shadow buffers into the shared global descriptor set, and does nothing
    /// until that set exists or after device loss.
    /// </summary>
    private void UpdateViewportAoBinding()
    {
        if (IsDeviceLost || VulkanPipelineMaster.SharedGlobalDescriptorSet is null) return;
        (BufferInfo Ao, ulong AoRange) = RequireViewportAoBuffer();
        VulkanPipelineMaster.UpdateViewportAoDescriptor(Ao, AoRange);
        // Shadow controls are refreshed before the shadow buffer is fetched and bound.
        UpdateViewportShadowControls();
        (BufferInfo Shadow, ulong ShadowRange) = RequireViewportShadowBuffer();
        VulkanPipelineMaster.UpdateViewportShadowDescriptor(Shadow, ShadowRange);
    }

    /// <summary>
    /// Records the ground composite only when this frame's preparation enabled it and the device is
    /// alive.
    /// </summary>
    private void DrawViewportEffectsGround(CommandBuffer command)
    {
        if (IsDeviceLost || !_drawViewportGround) return;
        _viewportCompositor?.Draw(command, in _viewportCompositeConstants);
    }

    /// <summary>
    /// Returns a copy of the shared camera data after pushing the current GL-side view, projection,
    /// palette, HDRI and section state into VulkanPipelineMaster.
    /// </summary>
    private static float[] CaptureEffectsCamera()
    {
        // The projection is cloned so the negation does not alter GLSLShader's matrix. Negating
        // element 5 flips clip-space Y to match Vulkan's downward Y axis.
        float[] projection = (float[])GLSLShader.ProjectionMatrixFloat.Clone();
        projection[5] = -projection[5];
        VulkanPipelineMaster.SetViewMatrix(GLSLShader.ViewMatrixFloat);
        VulkanPipelineMaster.SetProjectionMatrix(projection);
        VulkanPipelineMaster.SetColorPalatte(GlobalCore.UICallback.GetColorPalatte());
        VulkanPipelineMaster.SetHdriShaderParameters(HDRIPipeline.Instance?.HdriImage);
        if (Graphics.HasActiveSection)
            VulkanPipelineMaster.SetSectionPlanes(
                Graphics.ActiveSectionDescription,
                Graphics.ActiveSectionPlacement);
        else
            VulkanPipelineMaster.ClearSectionPlanes();
        // Cloned so the request keeps a stable copy even if the shared buffer is rewritten by
        // later frames.
        float[] camera = (float[])VulkanPipelineMaster.SharedCamreaData.Clone();
        int upAxis = ViewportGroundGeometry.NormalizeUpAxis(
            Graphics.WorldUpAxis);
        Vector3 up = ViewportGroundGeometry.UpVector(upAxis);
        // The visible scene and viewport effects share the configured up axis.
        camera[588] = up.X;
        // Slots 588–590 carry the up vector and slot 591 carries the normalized axis index;
        // CreateEffectsUniform reads slot 591 back.
        camera[589] = up.Y;
        camera[590] = up.Z;
        camera[591] = upAxis;
        return camera;
    }
    /// <summary>
    /// Provides a repeat-addressed, linearly filtered view of the dummy texture; it throws if the
    /// dummy texture still does not exist after the ensure call.
    /// </summary>
    private DescriptorImageInfo CaptureEffectsFallback()
    {
        VulkanPipelineMaster.EnsureDummySampledTexture();
        VulkanTextureInfo texture = VulkanPipelineMaster.DummySampledTexture
            ?? throw new InvalidOperationException("Missing RT fallback texture.");
        return new DescriptorImageInfo(
            GetOrCreateMaterialSampler(new VulkanSamplerKey(
                SamplerAddressMode.Repeat, SamplerAddressMode.Repeat,
                SamplerAddressMode.Repeat, Filter.Linear,
                Filter.Linear, SamplerMipmapMode.Linear,
                0f, 0f, BorderColor.FloatTransparentBlack)),
            texture.View, ImageLayout.ShaderReadOnlyOptimal);
    }
    /// <summary>
    /// Returns exactly two entries, diffuse then specular. Each falls back when there is no HDRI
    /// pipeline or its texture is not ready for sampling.
    /// </summary>
    private DescriptorImageInfo[] CaptureEffectsEnvironment(
        DescriptorImageInfo fallback)
    {
        HDRIPipeline hdri = HDRIPipeline.Instance;
        Sampler sampler = GetOrCreateMaterialSampler(new VulkanSamplerKey(
            SamplerAddressMode.Repeat, SamplerAddressMode.Repeat,
            SamplerAddressMode.Repeat, Filter.Linear, Filter.Linear,
            SamplerMipmapMode.Linear,
            0f, 0f, BorderColor.FloatTransparentBlack));
        return
        [
            hdri?.DiffuseTexture is { IsSampledReady: true } diffuse
                ? new DescriptorImageInfo(
                    sampler, diffuse.View, ImageLayout.ShaderReadOnlyOptimal)
                : fallback,
            hdri?.SpecularTexture is { IsSampledReady: true } specular
                ? new DescriptorImageInfo(
                    sampler, specular.View, ImageLayout.ShaderReadOnlyOptimal)
                : fallback
        ];
    }
    /// <summary>
    /// Collects the distinct non-zero texture indices used by the materials, with zero treated as
    /// no texture. The result order follows HashSet enumeration.
    /// </summary>
    private static uint[] CaptureMaterialTextureIndices(GpuMaterialData[] materials)
    {
        HashSet<uint> indices = [];
        foreach (GpuMaterialData material in materials)
        {
            GpuUInt4[] containers =
            [
                material.TextureIndices0, material.TextureIndices1,
                material.TextureIndices2, material.TextureIndices3,
                material.TextureIndices4, material.TextureIndices5
            ];
            // 21 channels are read across six four-wide containers: channel / 4 picks the
            // container and channel % 4 the lane. Channel 20 reads container 5's X, so lanes Y–W
            // of that last container are never read.
            for (int channel = 0; channel < 21; channel++)
            {
                GpuUInt4 container = containers[channel / 4];
                uint value = (channel % 4) switch
                {
                    0 => container.X,
                    1 => container.Y,
                    2 => container.Z,
                    _ => container.W
                };
                if (value != 0u) indices.Add(value);
            }
        }
        return [.. indices];
    }

    /// <summary>
    /// Reads 16 consecutive floats in row-major order; the uniform builder uses offset 0 for the
    /// view and 16 for the projection.
    /// </summary>
    private static Matrix4x4 ReadEffectsMatrix(float[] data, int offset) =>
        new(data[offset], data[offset + 1], data[offset + 2], data[offset + 3],
            data[offset + 4], data[offset + 5], data[offset + 6], data[offset + 7],
            data[offset + 8], data[offset + 9], data[offset + 10], data[offset + 11],
            data[offset + 12], data[offset + 13], data[offset + 14], data[offset + 15]);

    private ViewportEffectsUniform CreateEffectsUniform(
        VulkanRtSceneSnapshot scene, float[] camera,
        ViewportEffectsOptions options, uint lighting, uint generation)
    {
        // Both matrices must be invertible; a singular camera throws, and the catch in
        // PrepareViewportEffectsFrame records it as a failure.
        if (!Matrix4x4.Invert(ReadEffectsMatrix(camera, 0), out Matrix4x4 inverseView) ||
            !Matrix4x4.Invert(ReadEffectsMatrix(camera, 16), out Matrix4x4 inverseProjection))
            throw new InvalidOperationException("The viewport camera has a singular transform.");
        // The diagonal is floored at 1e-6 so later scale-based values never become zero for a
        // point-sized scene.
        float sceneDiagonal = MathF.Max((scene.Maximum - scene.Minimum).Length(), 0.000001f);
        Vector3 eye = new(inverseView.M41, inverseView.M42, inverseView.M43);
        // Scale of the coordinates themselves, floored at 1, so far-from-origin models get a
        // larger minimum value for the Ground Y term.
        float cameraCoordinateScale = MathF.Max(
            MathF.Max(scene.Minimum.Length(), scene.Maximum.Length()), 1f);
        // Worked example: a model spanning 10 units near the origin gives max(1e-5, 2e-7) = 1e-5;
        // the same model at 1,000,000 units gives max(1e-5, 0.2) = 0.2.
        float gravity = MathF.Max(sceneDiagonal * 0.000001f, cameraCoordinateScale * 2e-7f);
        // Worked example: a diagonal of 10 with the eye 30 from the box center gives max(40, 30 +
        // 40) = 70.
        float secondaryRayRange =
            MathF.Max(sceneDiagonal * 4f,
                Vector3.Distance(eye, (scene.Minimum + scene.Maximum) * 0.5f) +
                sceneDiagonal * 4f);
        float primaryRayRange = ComputeViewportPrimaryRayRange(
            in inverseView, in inverseProjection,
            scene.Minimum, scene.Maximum, secondaryRayRange);
        int upAxis = ViewportGroundGeometry.NormalizeUpAxis((int)camera[591]);
        // A fixed ground height, when set, overrides the height derived from the bounds, placement
        // and offset.
        float groundHeight = options.FixedGroundHeight ??
            ViewportGroundGeometry.Height(
                scene.Minimum, scene.Maximum, upAxis,
                options.GroundPlacement, options.GroundOffsetPercent);
        float reflectionFade = (float)(
            ViewportEffectsSettings.NormalizeReflectionFadePercent(
                options.ReflectionFadePercent) / 100d);
        return new ViewportEffectsUniform
        {
            InverseView = inverseView,
            InverseProjection = inverseProjection,
            Ground = new System.Numerics.Vector4(
                groundHeight, gravity, secondaryRayRange,
                (float)options.ReflectionRoughness),
            AmbientOcclusion = new System.Numerics.Vector4(
                ResolveViewportAoRadius(
                    sceneDiagonal, options.AoRadiusModelPercent),
                (float)options.AoStrength, 0f,
                1f / MathF.Max(1f, MathF.Max(
                    _swapchainExtent.Width, _swapchainExtent.Height))),
            Dimensions = new GpuUInt4(
                _swapchainExtent.Width, _swapchainExtent.Height, lighting,
                EffectsFlags(options)),
            State = new GpuUInt4(0, generation, 0, (uint)(upAxis + 1)),
            Display = new System.Numerics.Vector4(
                reflectionFade, (float)options.ShadowAmount,
                (float)options.ReflectionAmount, primaryRayRange),
            SceneMinimum = new System.Numerics.Vector4(scene.Minimum, 0f),
            SceneMaximum = new System.Numerics.Vector4(scene.Maximum, 0f),
            ShadowLightGeometry = new System.Numerics.Vector4(
                (float)(
                    ViewportEffectsSettings
                        .NormalizeShadowLightHeightPercent(options.ShadowLightHeightPercent) /
                    100d),
                (float)(
                    ViewportEffectsSettings
                        .NormalizeShadowLightOutwardPercent(options.ShadowLightOutwardPercent) /
                    100d),
                (float)(
                    ViewportEffectsSettings
                        .NormalizeShadowLightRotationDegrees(
                            options.ShadowLightRotationDegrees) *
                    Math.PI /
                    180d),
                0f),
            ShadowLightIntensities = new System.Numerics.Vector4(
                (float)ViewportEffectsSettings.NormalizeShadowLightIntensity(
                    options.ShadowLight1Intensity),
                (float)ViewportEffectsSettings.NormalizeShadowLightIntensity(
                    options.ShadowLight2Intensity),
                (float)ViewportEffectsSettings.NormalizeShadowLightIntensity(
                    options.ShadowLight3Intensity),
                (float)ViewportEffectsSettings.NormalizeShadowLightIntensity(
                    options.ShadowLight4Intensity))
        };
    }

    /// <summary>
    /// Worked example: a diagonal of 10 with a normalized 5 percent gives 0.5.
    /// </summary>
    internal static float ResolveViewportAoRadius(
        float sceneDiagonal,
        double radiusModelPercent)
    {
        return sceneDiagonal * (float)(
            ViewportEffectsSettings.NormalizeAoRadiusPercent(radiusModelPercent) / 100d);
    }

    /// <summary>
    /// Finds the pixel rectangle covered by the scene bounds, so the dispatch can skip empty screen
    /// space; it uses the whole image whenever the projection cannot be trusted.
    /// </summary>
    private static EffectsDispatchRegion ComputeEffectsObjectRegion(
        in ViewportEffectsUniform uniform,
        Vector3 minimum, Vector3 maximum)
    {
        uint width = uniform.Dimensions.X;
        uint height = uniform.Dimensions.Y;
        EffectsDispatchRegion fullImage = new(0, 0, width, height);
        if (width == 0 || height == 0 ||
            !Matrix4x4.Invert(uniform.InverseView, out Matrix4x4 view) ||
            !Matrix4x4.Invert(uniform.InverseProjection, out Matrix4x4 projection))
        {
            return fullImage;
        }

        double minimumX = double.PositiveInfinity, minimumY = double.PositiveInfinity;
        double maximumX = double.NegativeInfinity, maximumY = double.NegativeInfinity;
        // Each of the eight box corners is picked by bits 0–2 of the corner index, choosing min or
        // max per axis.
        for (int corner = 0; corner < 8; corner++)
        {
            Vector4 world = new(
                (corner & 1) == 0 ? minimum.X : maximum.X,
                (corner & 2) == 0 ? minimum.Y : maximum.Y,
                (corner & 4) == 0 ? minimum.Z : maximum.Z,
                1f);
            Vector4 clip = Vector4.Transform(Vector4.Transform(world, view), projection);
            // A corner at or behind the eye, or a non-finite one, makes the screen footprint
            // unbounded, so the full image is used.
            if (!float.IsFinite(clip.X) || !float.IsFinite(clip.Y) || !float.IsFinite(clip.W) ||
                clip.W <= 0.000001f)
            {
                return fullImage;
            }

            double invW = 1d / clip.W;
            // NDC maps to pixels as (ndc·0.5 + 0.5)·size. For example, at width 800, ndc x −0.5
            // gives 200 and 0.25 gives 500.
            double x = ((clip.X * invW) * 0.5 + 0.5) * width;
            double y = ((clip.Y * invW) * 0.5 + 0.5) * height;
            minimumX = Math.Min(minimumX, x);
            maximumX = Math.Max(maximumX, x);
            minimumY = Math.Min(minimumY, y);
            maximumY = Math.Max(maximumY, y);
        }

        if (width > int.MaxValue || height > int.MaxValue)
            return fullImage;

        int imageWidth = (int)width;
        int imageHeight = (int)height;
        // Four pixels of padding each side, clamped to the image. The example span 200–500 becomes
        // 196–504.
        int left = (int)Math.Clamp(Math.Floor(minimumX) - 4d, 0d, imageWidth);
        int top = (int)Math.Clamp(Math.Floor(minimumY) - 4d, 0d, imageHeight);
        int right = (int)Math.Clamp(Math.Ceiling(maximumX) + 4d, 0d, imageWidth);
        int bottom = (int)Math.Clamp(Math.Ceiling(maximumY) + 4d, 0d, imageHeight);
        // A box projecting entirely off screen collapses to an empty span, so a minimal 1×1 region
        // is dispatched instead of none.
        if (right <= left || bottom <= top) return new EffectsDispatchRegion(0, 0, 1, 1);
        return new EffectsDispatchRegion(
            (uint)left, (uint)top, (uint)(right - left), (uint)(bottom - top));
    }

    /// <summary>
    /// Throws rather than returning a value, so a bad range reaches the caller's failure handling.
    /// </summary>
    internal static float ComputeViewportPrimaryRayRange(
        in Matrix4x4 inverseView,
        in Matrix4x4 inverseProjection,
        Vector3 minimum,
        Vector3 maximum,
        float secondaryRayRange)
    {
        if (!float.IsFinite(secondaryRayRange) || secondaryRayRange < 0 ||
            !float.IsFinite(minimum.X) || !float.IsFinite(minimum.Y) || !float.IsFinite(minimum.Z) ||
            !float.IsFinite(maximum.X) || !float.IsFinite(maximum.Y) || !float.IsFinite(maximum.Z))
            throw new InvalidOperationException(
                "The viewport ray range requires finite camera and model bounds.");
        // The exact maximum distance from the near-plane eye to an
        // axis-aligned bound is attained at one of the eight corners. Evaluate
        // the actual unprojected near plane at its four corners so projection
        // shear cannot be hidden by a camera-position proxy.
        double maximumPrefix = 0d;
        // Clip corners at depth 1 are unprojected through the inverse projection and then the
        // inverse view to get world-space near-plane points.
        for (int nearCorner = 0; nearCorner < 4; nearCorner++)
        {
            double clipX = (nearCorner & 1) == 0 ? -1d : 1d;
            double clipY = (nearCorner & 2) == 0 ? -1d : 1d;
            (double viewX, double viewY, double viewZ, double viewW) = TransformHomogeneous(
                clipX, clipY, 1d, 1d, in inverseProjection);
            (double worldX, double worldY, double worldZ, double worldW) = TransformHomogeneous(
                viewX, viewY, viewZ, viewW, in inverseView);
            if (worldW == 0d || !double.IsFinite(worldW))
                throw new InvalidOperationException(
                    "The viewport near plane has an invalid homogeneous coordinate.");

            double x = worldX / worldW;
            double y = worldY / worldW;
            double z = worldZ / worldW;
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
                throw new InvalidOperationException(
                    "The viewport near plane exceeds the finite ray-tracing range.");

            for (int boundsCorner = 0; boundsCorner < 8; boundsCorner++)
            {
                double dx = x - ((boundsCorner & 1) == 0 ? minimum.X : maximum.X);
                double dy = y - ((boundsCorner & 2) == 0 ? minimum.Y : maximum.Y);
                double dz = z - ((boundsCorner & 4) == 0 ? minimum.Z : maximum.Z);
                maximumPrefix = Math.Max(
                    maximumPrefix, Math.Sqrt(dx * dx + dy * dy + dz * dz));
            }
        }

        // Worked example: a farthest corner distance of 50 and a secondary range of 70 gives
        // 50·1.0001 + 70 = 120.005. The small factor keeps the farthest corner inside the range.
        double result = maximumPrefix * 1.0001d + secondaryRayRange;
        if (!double.IsFinite(result) || result > float.MaxValue || result <= 0d)
            throw new InvalidOperationException(
                "The viewport primary ray range exceeds finite GPU coordinates.");
        return (float)result;
    }

    /// <summary>
    /// Bit layout shared by the uniform and the composite constants: 1 ground, 2 ground shadows, 4
    /// reflections, 8 AO, 16 surface shadows.
    /// </summary>
    private static uint EffectsFlags(ViewportEffectsOptions options)
    {
        return
            (options.GroundEnabled ? 1u : 0u) |
            (options.TraceGroundShadows ? 2u : 0u) |
            (options.TraceGroundReflections ? 4u : 0u) |
            (options.TraceAmbientOcclusion ? 8u : 0u) |
            (options.TraceSurfaceShadows ? 16u : 0u);
    }

    /// <summary>
    /// Mixes 32-bit words into a 64-bit value by xor then multiply, seeded with the scene revision.
    /// Only camera floats 0–31 and 560 onward enter the key, so other camera slots never trigger
    /// new work.
    /// </summary>
    private static ulong EffectsKey(
        ulong scene, float[] camera, uint lighting,
        uint width, uint height)
    {
        ulong result = scene;
        void Add(uint value)
        {
            result ^= value;
            result *= 1099511628211ul;
        }
        // 64-bit values are mixed as their low word then their high word.
        void Add64(ulong value) { Add((uint)value); Add((uint)(value >> 32)); }
        for (int i = 0; i < 32; i++) Add(BitConverter.SingleToUInt32Bits(camera[i]));
        for (int i = 560; i < camera.Length; i++)
            Add(BitConverter.SingleToUInt32Bits(camera[i]));
        Add(lighting); Add(width); Add(height);
        Add64(VulkanGlobalMaterialTextures.Epoch);
        // HDRI view handles are part of the key, so swapping or rebuilding environment textures
        // restarts tracing.
        Add64(HDRIPipeline.Instance?.DiffuseTexture?.View.Handle ?? 0UL);
        Add64(HDRIPipeline.Instance?.SpecularTexture?.View.Handle ?? 0UL);
        return result;
    }

    // RunViewportEffectsWorker is in VulkanBackend.ViewportEffectsWorker.cs (the tiled refinement worker the current
    // EffectsRequest and controller fit); the older single-pass copy that stood here called
    // members that no longer exist (EffectsRequest.Compute, EffectsState.Key).

    private void StopViewportEffectsWorkers()
    {
        // Set first so that any frame still being prepared takes the early path and queues no new
        // work.
        _viewportEffectsStopping = true;
        _viewportDeferredRepaint?.StopAsync().GetAwaiter().GetResult();
        EffectsState[] states;
        // States are gathered and cancelled under the registry lock, so the list matches what is
        // cancelled, including closing states.
        lock (_viewportEffects)
        {
            states = _viewportEffects.Values.Concat(_closingViewportEffects).ToArray();
            foreach (EffectsState state in states) state.Stop.Cancel();
        }
        try
        {
            // Blocks until every started worker ends; failures are swallowed only when the device
            // is lost.
            Task.WhenAll(states.Where(state => state.Worker is not null)
                .Select(state => state.Worker)).GetAwaiter().GetResult();
        }
        catch (Exception) when (IsDeviceLost) { }
    }

    private void DisposeViewportEffectsResources()
    {
        // The deferred repaint goes first so it cannot trigger frames while resources are freed.
        _viewportDeferredRepaint?.Dispose();
        _viewportDeferredRepaint = null;
        lock (_viewportEffects)
        {
            foreach (EffectsState state in _viewportEffects.Values.Concat(_closingViewportEffects))
            {
                // Each state's request and results are released under its own lock before its wake
                // and stop primitives are disposed.
                lock (state.Sync)
                {
                    state.Request?.Dispose(); state.Request = null;
                    state.Ready?.Dispose(); state.Ready = null;
                    state.Displayed?.Dispose(); state.Displayed = null;
                }
                state.Wake.Dispose();
                state.Stop.Dispose();
            }
            _viewportEffects.Clear();
            _closingViewportEffects.Clear();
        }
        while (_retiredViewportEffects.TryDequeue(out IDisposable retired)) retired.Dispose();
        // Compositor, neutral AO, shadow controls and pins are released after all states, and the
        // current state is cleared last.
        _viewportCompositor?.Dispose(); _viewportCompositor = null;
        _neutralViewportAo?.Dispose(); _neutralViewportAo = null;
        _viewportShadowControls?.Dispose();
        _viewportShadowControls = null;
        _viewportTexturePins.Clear();
        _currentEffects = null;
    }

    #endregion
}
