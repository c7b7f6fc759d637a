/*
 * Sizes viewport-effect GPU work as runs of full-width rows starting at a given row, and adapts
 * the pixel budget from measured timings. Next turns the current TargetPixelsPerTile into a batch
 * of up to MaxTiles tiles' worth of rows. Observe then rescales that target from the time the
 * batch took, so callers alternate Next, dispatch and Observe.
 */
namespace Teltazo.OpenGL;

/// <summary>
/// Chooses viewport-row tiles using measured GPU dispatch timing.
/// </summary>
internal sealed class ViewportEffectsBatchSizer
{
    internal const uint MaxTiles = 4;
    internal const double TargetMilliseconds = 6.0;
    internal const uint MaxPixelsPerTile = 131_072;

    internal uint TargetPixelsPerTile { get; private set; } = 4_096;

    internal ViewportEffectsTileBatch Next(uint width, uint viewportHeight, uint y,
        ulong maxDispatchInvocations)
    {
        // A zero width would divide by zero below, and a dispatch limit smaller than one row would
        // allow zero rows per tile.
        if (width == 0 || y >= viewportHeight || maxDispatchInvocations < width)
            throw new ArgumentOutOfRangeException(nameof(width), "The device must support at least one complete viewport row.");

        ulong maximumRowsPerTile = maxDispatchInvocations / width;
        // Example: width 1000 and target 4096 give 4 rows per tile, at least 1 and at most the
        // device limit divided by width.
        uint rowsPerTile = (uint)Math.Min(Math.Max(1UL, TargetPixelsPerTile / width), maximumRowsPerTile);
        rowsPerTile = Math.Min(rowsPerTile, viewportHeight - y);
        // Example: 4 rows per tile and 100 rows left give 16 rows; near the bottom it is only the
        // rows remaining.
        uint count = (uint)Math.Min(viewportHeight - (ulong)y, (ulong)rowsPerTile * MaxTiles);
        var batch = new ViewportEffectsTileBatch(0, y, width, count, rowsPerTile);
        batch.Validate(width, viewportHeight, maxDispatchInvocations);
        return batch;
    }

    internal void Observe(ViewportEffectsTileBatch batch, double milliseconds)
    {
        if (milliseconds <= 0 || !double.IsFinite(milliseconds) || batch.PixelCount == 0) return;
        // Example: 16000 pixels in 12 ms give a scale of 6/12/4 = 0.125 and 2000 pixels; with a
        // target of 4096 the first clamp allows 1024 to 8192, so the new target is 2000.
        double scale = TargetMilliseconds / milliseconds / MaxTiles;
        double target = Math.Clamp(batch.PixelCount * scale,
            Math.Max(batch.Width, TargetPixelsPerTile * 0.25),
            Math.Max(batch.Width, TargetPixelsPerTile * 2.0));
        // The final clamp keeps at least one full row and, unless a row is wider, at most
        // MaxPixelsPerTile.
        TargetPixelsPerTile = (uint)Math.Clamp(target, batch.Width, Math.Max(batch.Width, MaxPixelsPerTile));
    }
}
