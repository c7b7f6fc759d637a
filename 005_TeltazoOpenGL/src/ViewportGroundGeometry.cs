/*
 * Turns a ground up-axis code into a signed unit axis and places a ground height along it,
 * measured against a bounding box.
 */
using System.Numerics;

namespace Teltazo.OpenGL;

/// <summary>
/// Maps a ground up-axis selection (0-2 positive X/Y/Z, 3-5 negative X/Y/Z) to a
/// direction and computes the ground height below a bounding box.
/// </summary>
internal static class ViewportGroundGeometry
{
    /// <summary>
    /// Any value outside 0 to 5 falls back to 2, which is positive Z.
    /// </summary>
    internal static int NormalizeUpAxis(int axis) => axis < 0 || axis > 5 ? 2 : axis;

    internal static int AxisIndex(int axis) => NormalizeUpAxis(axis) % 3;

    /// <summary>
    /// Example: axis 4 gives index 1 and sign -1, so UpVector returns negative Y.
    /// </summary>
    internal static float DirectionSign(int axis) => NormalizeUpAxis(axis) >= 3 ? -1 : 1;

    internal static Vector3 UpVector(int axis) => AxisIndex(axis) switch
    {
        0 => Vector3.UnitX * DirectionSign(axis),
        1 => Vector3.UnitY * DirectionSign(axis),
        _ => Vector3.UnitZ * DirectionSign(axis),
    };

    internal static float Height(Vector3 minimum, Vector3 maximum, int axis,
        ViewportGroundPlacement placement, double offsetPercent)
    {
        Vector3 up = UpVector(axis);
        float first = Vector3.Dot(minimum, up);
        float second = Vector3.Dot(maximum, up);
        // With a negative axis the dot of the maximum corner is the smaller one, so both
        // projections are compared.
        float bottom = Math.Min(first, second);
        float extent = Math.Max(0f, Math.Max(first, second) - bottom);
        // The default placement puts the ground at height 0; any other placement starts from the
        // box bottom.
        float baseHeight = placement == default ? 0f : bottom;
        // Example: an extent of 10 and an offset of 20 percent lower the ground by 2 below the
        // base.
        return baseHeight - extent * (float)(ViewportEffectsSettings.NormalizeGroundOffsetPercent(offsetPercent) / 100.0);
    }
}
