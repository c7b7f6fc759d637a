namespace Teltazo.OpenGL;

/// <summary>
/// Identifies one queued render-thread batch and its refinement generation.
/// </summary>
public readonly record struct ViewportEffectsBatchToken(long Generation, long BatchId);

/// <summary>
/// Tracks asynchronous ray-tracing refinement independently of Avalonia and Vulkan.
/// The caller owns thread coordination, background work, rendering and presentation.
/// </summary>
public sealed class ViewportIdleEffectsController
{
    private readonly Func<long> _milliseconds;
    private readonly object _sync = new();
    private long _lastActivity;
    private long _generation;
    private long _nextBatchId;
    private ulong _snapshotKey;
    private bool _hasState;
    private bool _canRefine;
    private int _completedSamples;
    private bool _groundStage;
    private ViewportEffectsOptions _options;
    private ViewportEffectsBatchToken? _pendingBatch;

    public ViewportIdleEffectsController(Func<long>? monotonicMilliseconds = null)
    {
        // The clock source can be injected so tests control idle timing; otherwise the system tick
        // count is used.
        _milliseconds = monotonicMilliseconds ?? (() => Environment.TickCount64);
        _lastActivity = _milliseconds();
    }

    public long Generation { get { lock (_sync) return _generation; } }
    public int CompletedSamples { get { lock (_sync) return _completedSamples; } }
    public bool HasValidResult { get { lock (_sync) return _groundStage || _completedSamples > 0; } }
    public bool NeedsRefinement { get { lock (_sync) return NeedsRefinementCore; } }
    public bool HasPendingBatch { get { lock (_sync) return _pendingBatch is not null; } }

    internal bool IsAoStage { get { lock (_sync) return _options.TraceAmbientOcclusion && !_groundStage; } }

    internal bool TryBeginGroundStage(long generation)
    {
        lock (_sync)
        {
            // The ground stage starts only after a full ambient-occlusion pass, for the current
            // generation, with no batch in flight, and only when both stages are on.
            if (generation != _generation || !_hasState || !_canRefine || _pendingBatch is not null ||
                _groundStage || !_options.TraceAmbientOcclusion || !_options.TraceShadowReflectionStage ||
                _completedSamples < Math.Clamp(_options.SampleLimit, 1, 4096))
            {
                return false;
            }
            _groundStage = true;
            // Samples restart from zero so the ground stage counts its own progress toward the
            // same limit.
            _completedSamples = 0;
            return true;
        }
    }

    // Ambient-occlusion dispatches stay small enough to keep Intel ANV TDR-safe.
    private const int AoSamplesPerPass = 64;
    private const int GroundSamplesPerPass = 8;

    /// <summary>
    /// Applies a render snapshot exactly once.  Unlike starting a new interaction
    /// generation, applying the same settings must not cancel or delay idle refinement;
    /// the Avalonia UI can rebind its keys every frame while the render thread owns
    /// continuity.  A new key or option set resets refinement if the scene can refine.
    /// <para>
    /// <paramref name="elapsedIdleMilliseconds"/> credits idle time that elapsed
    /// between applying an interaction input and synchronizing it into the
    /// renderer, so the idle delay is measured from when the user stopped
    /// interacting rather than when the renderer learned about it.
    /// </para>
    /// </summary>
    public void UpdateState(ulong snapshotKey, ViewportEffectsOptions options,
        bool canRefine, int elapsedIdleMilliseconds = 0)
    {
        options = options.TracingOptions;
        lock (_sync)
        {
            // Invalidate only on a real change so that rebinding the same snapshot every frame
            // does not restart the idle delay.
            bool invalidate = !_hasState || _snapshotKey != snapshotKey || _options != options
                              || _canRefine != canRefine;
            _hasState = true;
            _snapshotKey = snapshotKey;
            _options = options;
            _canRefine = canRefine;
            if (invalidate)
            {
                InvalidateCore();
                // Moves the activity time back by the idle time already spent, capped at 10
                // seconds, so the idle delay is not counted twice.
                _lastActivity -= Math.Clamp(elapsedIdleMilliseconds, 0, 10_000);
            }
        }
    }
    public void NotifyActivity() { lock (_sync) InvalidateCore(); }

    /// <summary>
    /// Returns zero when a batch may start, -1 when refinement is unavailable, or the
    /// remaining idle delay in milliseconds. The idle delay is read from the options
    /// currently applied by a render snapshot rather than being duplicated here.
    /// </summary>
    public int MillisecondsUntilNextBatch
    {
        get
        {
            lock (_sync)
            {
                // Only one batch may be in flight at a time, so a pending batch reports
                // unavailable.
                if (!NeedsRefinementCore || _pendingBatch is not null) return -1;
                long idle = Math.Max(0, _milliseconds() - _lastActivity);
                // An idle delay of 1000 ms with 300 ms already idle returns 700.
                return (int)Math.Max(0, Math.Clamp(
                    _options.IdleDelayMilliseconds, 0, 10_000) - idle);
            }
        }
    }

    public bool TryBeginBatch(out ViewportEffectsBatchToken token)
    {
        lock (_sync)
        {
            token = default;
            // Called inside the lock so the check and reserving the batch happen together.
            if (MillisecondsUntilNextBatch != 0) return false;
            token = new ViewportEffectsBatchToken(_generation, ++_nextBatchId);
            _pendingBatch = token;
            return true;
        }
    }

    /// <summary>
    /// Reports whether a completed batch's samples form a finished stage of one or
    /// more whole passes. A batch that satisfies the current pass target while later
    /// samples are still pending must not be presented: the overlays would stay hidden
    /// and disowned until the remaining passes finished.
    /// </summary>
    internal bool ShouldPublishBatch(ViewportEffectsBatchToken token, int samples)
    {
        lock (_sync)
        {
            // Stale tokens, tokens from an earlier generation and empty batches are never
            // published.
            if (_pendingBatch != token || token.Generation != _generation
                || !NeedsRefinementCore || samples <= 0) return false;
            int target = Math.Clamp(_options.SampleLimit, 1,
                4096);
            long total = Math.Min(target, (long)_completedSamples + samples);
            // Publishing waits for the final stage: the ground stage when both stages run,
            // otherwise the only stage.
            bool aoStage = !_options.TraceAmbientOcclusion || _groundStage
                                                           || !_options.TraceShadowReflectionStage;
            return total == target && aoStage;
        }
    }

    /// <summary>
    /// How many progressive samples the next dispatch adds toward the configured
    /// limit.
    /// </summary>
    internal static int SamplesInNextPass(ViewportEffectsOptions options, int completedSamples)
    {
        int target = Math.Clamp(options.SampleLimit, 1,
            4096);
        int remaining = target - Math.Clamp(completedSamples, 0, target);
        // Without ambient occlusion each pass adds at most 8 samples, otherwise at most 64.
        if (!options.TraceAmbientOcclusion) return Math.Min(remaining, GroundSamplesPerPass);
        return Math.Min(remaining, AoSamplesPerPass);
    }

    public bool CompleteBatch(ViewportEffectsBatchToken token, int samples)
    {
        lock (_sync)
        {
            if (_pendingBatch != token) return false;
            // The pending slot is freed even for stale batches so a new batch can begin.
            _pendingBatch = null;
            if (token.Generation != _generation || !NeedsRefinementCore || samples <= 0) return false;
            // The count is capped at the sample limit, and the long addition keeps it from
            // overflowing.
            _completedSamples = (int)Math.Min(
                Math.Clamp(_options.SampleLimit, 1, 4096),
                (long)_completedSamples + samples);
            return true;
        }
    }

    public void CancelBatch(ViewportEffectsBatchToken token)
    { lock (_sync) { if (_pendingBatch == token) _pendingBatch = null; } }

    private bool NeedsRefinementCore => _hasState && _canRefine && _options.WantsRayTracing
        && _completedSamples < Math.Clamp(_options.SampleLimit, 1,
            4096);

    private void InvalidateCore()
    {
        // A new generation makes every batch already in flight stale.
        _generation++;
        _completedSamples = 0;
        _groundStage = false;
        _lastActivity = _milliseconds();
    }
}
