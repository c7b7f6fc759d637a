using System;

namespace Teltazo.OpenGL;

/// <summary>One row tile of a batch, traced by its own dispatch.</summary>
internal readonly record struct ViewportEffectsTileSegment(uint X, uint Y, uint Width, uint Height);

/// <summary>One independently submitted range of viewport row tiles.</summary>
internal readonly record struct ViewportEffectsTileBatch(
    uint X,
    uint Y,
    uint Width,
    uint Height,
    uint TileHeight)
{
    /// <summary>
    /// Ceiling division without overflow: Height 10 with TileHeight 4 gives 1 + 9 / 4 = 3 tiles. A
    /// zero height or zero tile height yields zero tiles rather than dividing by zero.
    /// </summary>
    internal uint TileCount => Height is 0U || TileHeight is 0U ? 0U : 1U + (Height - 1U) / TileHeight;

    internal uint SegmentCount => TileCount;

    /// <summary>
    /// The row tiles from top to bottom; the last one is shorter when Height is not a multiple of
    /// TileHeight.
    /// </summary>
    internal ViewportEffectsTileSegment[] Segments
    {
        get
        {
            var segments = new ViewportEffectsTileSegment[TileCount];
            for (uint i = 0; i < segments.Length; i++)
            {
                uint top = i * TileHeight;
                segments[i] = new ViewportEffectsTileSegment(X, Y + top, Width, Math.Min(TileHeight, Height - top));
            }
            return segments;
        }
    }

    /// <summary>
    /// Widened to ulong so large batches cannot overflow 32-bit multiplication.
    /// </summary>
    internal ulong PixelCount => (ulong)Width * Height;

    /// <summary>
    /// Throws ArgumentOutOfRangeException on the first rule a batch breaks.
    /// </summary>
    internal void Validate(uint viewportWidth, uint viewportHeight, ulong maxDispatchInvocations)
    {
        if (Width is 0U || Height is 0U || TileHeight is 0U || TileCount > 4U)
            throw new ArgumentOutOfRangeException(nameof(Height), "RT batches require one to four nonempty row tiles.");
        // Compares against the remaining space (viewportWidth - X) instead of X + Width, so the
        // sum cannot wrap. The X and Y checks run first, which keeps that subtraction from
        // underflowing.
        if (X >= viewportWidth || Y >= viewportHeight ||
            Width > viewportWidth - X || Height > viewportHeight - Y)
            throw new ArgumentOutOfRangeException(nameof(Width), "RT tile batch exceeds its immutable viewport dimensions.");
        // Only one tile is dispatched at a time, so the limit applies to a single tile. A batch
        // shorter than TileHeight is measured by its own height.
        if ((ulong)Width * Math.Min(Height, TileHeight) > maxDispatchInvocations)
            throw new ArgumentOutOfRangeException(nameof(TileHeight), "An RT tile exceeds the device's dispatch invocation limit.");
    }
}
