/*
 * Holds shared state for the Vulkan backend: swapchain images, views, framebuffers, command
 * buffers and semaphores, frame synchronisation objects, ray-trace scene settings, and
 * per-viewport effects state, along with the small nested types that carry that state. Each
 * effects request pins the distinct nonzero image views it references in a shared concurrent
 * counter, and that pin lasts until its last reference is released. The fade helper waits a short
 * delay and then asks for a repaint only if the effects generation has not moved on. Animation
 * movement tokens notify the backend and release their hold exactly once.
 */
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using Teltazo.Imaging;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Buffer = Silk.NET.Vulkan.Buffer;
using Image = Silk.NET.Vulkan.Image;
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace Teltazo.OpenGL;

public partial class VulkanBackend
{
    public ViewportTextureCache TextureImages { get; } = new();
    Image[] _swapchainImages = Array.Empty<Image>();
    ImageView[] _swapchainImageViews = Array.Empty<ImageView>();
    Framebuffer[] _framebuffers = Array.Empty<Framebuffer>();
    public CommandBuffer[] _commandBuffers = Array.Empty<CommandBuffer>();
    Semaphore[] _renderFinishedSemaphores = Array.Empty<Semaphore>();
    readonly object _frameLifecycleSync = new();
    readonly object _gpuWorkCompletionSync = new();
    readonly object _queueHostSync = new();
    readonly object _oneShotSync = new();
    SampleCountFlags _requestedMsaaSamples = SampleCountFlags.Count1Bit;
    readonly List<DeferredGpuFree> _deferredFrees = new();
    uint _nextResourceId = 1;
    uint _maxBindlessMaterialTextures = 1;
    float _ssaoRadius = 1f;
    float _ssaoStrength = 1f;
    internal Format _depthFormat = Format.D32SfloatS8Uint;
    public List<TextImage> _liveTextImages = new();
    readonly IwTArray<ShaderIBMesh> _rtObjMeshes = new();
    float _rtSphereColorR = 1f, _rtSphereColorG = 1f, _rtSphereColorB = 1f;
    float _rtGroundColorR = 1f, _rtGroundColorG = 1f, _rtGroundColorB = 1f;
    float _rtCheckerSize = 0.25f;
    float _rtCheckerColor0R = 1f, _rtCheckerColor0G = 1f, _rtCheckerColor0B = 1f;
    float _rtGroundShadowStrength = 1f;
    int _rtPrimarySamplesPerPixel = 4;
    internal SampleCountFlags _msaaSamples = SampleCountFlags.Count1Bit;
    int _rtWorldUpAxis = 2;
    bool _rtGroundEnabled = true;
    readonly object _rtFenceSync = new();
    readonly HashSet<Fence> _pendingRtFences = new();
    /// <summary>
    /// Keyed by reference identity, so two viewport objects that compare equal by value still get
    /// separate effects state.
    /// </summary>
    readonly Dictionary<object, EffectsState> _viewportEffects = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Maps an image view handle to the number of live effects requests that reference it. Counts
    /// are raised in the EffectsRequest constructor and lowered in its final Dispose, and they
    /// never drop below zero.
    /// </summary>
    readonly ConcurrentDictionary<ulong, int> _viewportTexturePins = new();
    readonly ConcurrentQueue<IDisposable> _retiredViewportEffects = new();
    readonly List<EffectsState> _closingViewportEffects = new();
    double _rasterSsaoRadiusModelPercent = 2.5;
    string _rasterSsaoInteractionCause = "none";

    public VulkanBackend()
    {
    }

    /// <summary>
    /// Clamps at zero instead of wrapping around as unsigned subtraction would. For example, limit
    /// 8 with reserved 10 gives 0, and limit 10 with reserved 3 gives 7.
    /// </summary>
    internal static uint SaturatingSubtract(uint limit, uint reserved) { if (limit <= reserved) { return 0; } return limit - reserved; }

    /// <summary>
    /// Multiplies (x, y, z, w) as a row vector by the matrix, following the System.Numerics
    /// row-vector layout. With w = 1 the fourth row (M41..M44) adds translation, and with w = 0 it
    /// has no effect. The identity matrix returns the inputs unchanged.
    /// </summary>
    internal static (double X, double Y, double Z, double W) TransformHomogeneous(double x, double y, double z, double w, in Matrix4x4 matrix) =>
        (x * matrix.M11 + y * matrix.M21 + z * matrix.M31 + w * matrix.M41,
         x * matrix.M12 + y * matrix.M22 + z * matrix.M32 + w * matrix.M42,
         x * matrix.M13 + y * matrix.M23 + z * matrix.M33 + w * matrix.M43,
         x * matrix.M14 + y * matrix.M24 + z * matrix.M34 + w * matrix.M44);

    /// <summary>
    /// Waits about one 30 fps frame, then decides under the state lock whether the completed fade
    /// still applies. It requests a repaint only if there is no cancellation, no interaction, and
    /// both the controller and the displayed result are still at the given generation.
    /// </summary>
    async Task FadeViewportToDisplayCoreAsync(EffectsState state, CancellationToken stop,
        uint generation)
    {
        try
        {
            // A cancellation during this delay ends the method quietly through the filtered catch
            // below. A cancellation from any other token is rethrown.
            await Task.Delay(33, stop).ConfigureAwait(false);
            lock (state.Sync)
            {
                // The marker is cleared before the early-exit checks so that a stale pending-fade
                // marker is reset even when no repaint follows.
                if (state.FadeRepaintGeneration == generation) state.FadeRepaintGeneration = 0;
                if (stop.IsCancellationRequested || state.Interacting
                    || state.Controller.Generation != generation
                    || state.Displayed?.Generation != generation)
                    return;
            }
            // Called after the lock is released, so the repaint request does not run while
            // state.Sync is held.
            RequestEffectsRepaint(state, "fade completed effects");
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    sealed record SwapchainResizeRequest(int Width, int Height, SampleCountFlags Samples);
    /// <summary>
    /// Records the kind of GPU work and the managed thread that created the lease.
    /// </summary>
    internal sealed class GpuWorkLease
    {
        internal GpuWorkLease(GpuWorkKind kind)
        {
            Kind = kind;
            OwnerThreadId = Environment.CurrentManagedThreadId;
        }

        internal GpuWorkKind Kind { get; }
        internal int OwnerThreadId { get; }
    }

    sealed class ObjObjectData
    {
        public ObjObjectData(string name) => Name = name;
        public string Name { get; }
        public List<(int Position, int Normal)[]> Triangles { get; } = [];
    }

    /// <summary>
    /// Groups a text image with its allocation and view, plus the vertex buffer, its allocation and
    /// vertex count used to draw it.
    /// </summary>
    public sealed class TextImage
    {
        public Image Image; public VulkanMemoryAllocation Allocation; public ImageView View;
        public Buffer VertexBuffer; public VulkanMemoryAllocation VertexAllocation; public uint VertexCount;
    }

    readonly record struct EffectsDispatchRegion(uint X, uint Y, uint Width, uint Height);

    sealed class EffectsState
    {
        internal readonly object Sync = new();
        internal readonly ViewportIdleEffectsController Controller = new(null);
        internal readonly VulkanRtSceneSnapshotCache SceneSnapshots = new();
        internal readonly SemaphoreSlim Wake = new(0, 1);
        internal readonly CancellationTokenSource Stop = new();
        internal ViewportEffectsOptions Options;
        internal bool Interacting;
        internal Action? Repaint;
        internal EffectsRequest? Request;
        internal VulkanViewportEffectsResult? Ready;
        internal VulkanViewportEffectsResult? Displayed;
        internal Task? Worker;
        internal string Status = "Disabled";
        internal ulong? FailureKey;
        internal ViewportEffectsOptions? FailureOptions;
        internal ulong LastKey;
        internal double LastBatchMilliseconds;
        internal long FadeStartedAt;
        internal float FrameFadeAmount;
        internal uint FadeRepaintGeneration;
        internal bool RasterAoRequested;
        internal bool AnimationResumePending;
        internal bool AnimationPaused;
    }

    /// <summary>
    /// A reference-counted request that starts with one reference. Retain adds one, and the Dispose
    /// that brings the count to zero removes this request's texture pins.
    /// </summary>
    sealed class EffectsRequest : IDisposable
    {
        private readonly VulkanBackend _backend;
        private readonly ulong[] _views;
        private int _references = 1;
        internal readonly VulkanRtSceneSnapshot Scene;
        internal readonly float[] Camera;
        internal readonly DescriptorImageInfo[] MaterialImages;
        internal readonly DescriptorImageInfo[] EnvironmentImages;
        internal readonly ViewportEffectsUniform Uniform;
        internal readonly EffectsDispatchRegion AoRegion;
        internal readonly long Generation;
        internal readonly ViewportEffectsOptions Options;

        internal EffectsRequest(
            VulkanBackend backend, VulkanRtSceneSnapshot scene, float[] camera,
            DescriptorImageInfo[] materialImages, DescriptorImageInfo[] environmentImages,
            ViewportEffectsUniform uniform, EffectsDispatchRegion aoRegion, long generation,
            ViewportEffectsOptions options)
        {
            _backend = backend;
            Scene = scene;
            Camera = camera;
            MaterialImages = materialImages;
            EnvironmentImages = environmentImages;
            Uniform = uniform;
            AoRegion = aoRegion;
            Generation = generation;
            Options = options;
            // Handle 0 is dropped and duplicates are removed, so each view is pinned once per
            // request. For example, material views {5, 5, 0} and environment view {7} pin only 5
            // and 7.
            _views = materialImages.Concat(environmentImages).Select(static info => info.ImageView.Handle).Where(static handle => handle != 0).Distinct().ToArray();
            foreach (ulong view in _views)
                _backend._viewportTexturePins.AddOrUpdate(view, 1, static (_, count) => count + 1);
        }

        internal EffectsRequest Retain()
        {
            Interlocked.Increment(ref _references);
            return this;
        }

        public void Dispose()
        {
            if (Interlocked.Decrement(ref _references) != 0) return;
            foreach (ulong view in _views)
                _backend._viewportTexturePins.AddOrUpdate(view, 0, static (_, count) => Math.Max(0, count - 1));
        }
    }

    /// <summary>
    /// A disposable token for one animation movement. Disposing it notifies the owner and releases
    /// one _viewportAnimationHolds count.
    /// </summary>
    sealed class ViewportAnimationMovement : IDisposable
    {
        private VulkanBackend? _owner;
        internal ViewportAnimationMovement(VulkanBackend owner) => _owner = owner;
        public void Dispose()
        {
            // The atomic swap to null lets only the first Dispose, from any thread, see the owner.
            // Repeated or concurrent disposals therefore notify and decrement at most once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner == null) return;
            owner.NotifyViewportAnimationMovement();
            Interlocked.Decrement(ref owner._viewportAnimationHolds);
        }
    }
}
