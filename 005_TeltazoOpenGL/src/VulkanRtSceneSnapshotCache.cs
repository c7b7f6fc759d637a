/*
 * Keeps the last scene snapshot captured from a mesh list and returns it again while a source
 * stamp, computed from those meshes and the sectioning flag, is unchanged, counting captures and
 * reuses. All state sits behind one lock, so concurrent calls capture one at a time.
 */
using System.Numerics;

namespace Teltazo.OpenGL;

/// <summary>
/// Owns one immutable RT input snapshot.
/// </summary>
internal sealed class VulkanRtSceneSnapshotCache
{
    private readonly object _sync = new();
    private VulkanRtSceneSnapshot? _snapshot;
    private VulkanRtSceneSourceStamp _stamp;
    private bool _hasStamp;
    private long _captureCount;
    private long _reuseCount;

    internal long CaptureCount { get { lock (_sync) return _captureCount; } }

    internal long ReuseCount { get { lock (_sync) return _reuseCount; } }

    internal VulkanRtSceneSnapshot CaptureOrReuse(
        IReadOnlyList<ShaderIBMesh> viewportModelDrawables,
        bool sectioningActive)
    {
        ArgumentNullException.ThrowIfNull(viewportModelDrawables);
        lock (_sync)
        {
            VulkanRtSceneSnapshot? captured = null;
            // A capture is kept only if the stamps taken just before and just after it are equal,
            // showing the sources did not change meanwhile; at most two tries are made.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var before = VulkanRtSceneSnapshot.CaptureSourceStamp(
                    viewportModelDrawables,
                    sectioningActive);
                if (_snapshot is not null && _hasStamp && before == _stamp)
                {
                    _reuseCount++;
                    return _snapshot;
                }

                captured = VulkanRtSceneSnapshot.Capture(viewportModelDrawables, sectioningActive);
                _captureCount++;
                var after = VulkanRtSceneSnapshot.CaptureSourceStamp(
                    viewportModelDrawables,
                    sectioningActive);
                if (before == after)
                {
                    _stamp = after;
                    _snapshot = captured;
                    _hasStamp = true;
                    return captured;
                }
            }

            // Two adjacent geometry bulk stamps disagreed; the snapshot may be torn.
            // Return it for this check, but do not make it reusable.
            _snapshot = null;
            _hasStamp = false;
            return captured!;
        }
    }

    /// <summary>
    /// Forces the next CaptureOrReuse to capture again; the counters are kept.
    /// </summary>
    internal void Clear()
    {
        lock (_sync)
        {
            _snapshot = null;
            _hasStamp = false;
        }
    }
}
