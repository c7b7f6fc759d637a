using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>One face that prevented a complete BRep shell triangulation.</summary>
public sealed record BrepFaceTessellationFailure(
    int FaceNumber,
    int FaceId,
    string Reason)
{
    public int? SurfaceId { get; init; }
}

/// <summary>
/// Runtime-only support for reporting source-model tessellation faults.
/// </summary>
public static class BrepTessellationRecovery
{
    /// <summary>
    /// A counter rather than a flag lets nested calls on the same async flow nest correctly.
    /// </summary>
    internal static bool PropagateGraphicCacheFailures =>
        propagateGraphicCacheFailures.Value != 0;

    /// <summary>
    /// Returns whether the SolidsSharp tessellation treats the exception as a
    /// recoverable BRep failure.
    /// </summary>
    public static bool IsRecoverable(Exception error) =>
        IwTess.IsRecoverableFailure(error);

    /// <summary>
    /// Updates the graphic cache while tessellation faults are propagated to the caller.
    /// </summary>
    public static void UpdateGraphicCacheOrThrow(AbsGeometricObject obj)
    {
        // Incremented before the update and decremented in finally, so the count returns to its
        // prior value even when the update throws.
        propagateGraphicCacheFailures.Value++;
        try
        {
            obj.UpdateGraphicCache();
        }
        finally
        {
            propagateGraphicCacheFailures.Value--;
        }
    }

    /// <summary>
    /// AsyncLocal confines propagation to the calling flow, so other threads keep their normal
    /// handling.
    /// </summary>
    private static readonly AsyncLocal<int> propagateGraphicCacheFailures = new();
}
