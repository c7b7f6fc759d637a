namespace Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Core;

/// <summary>
/// The editor works in source Z-up space while glTF, its W3C validator, and LuxCore
/// are Y-up. Export therefore maps Z-up points to a right-handed Y-up space.
/// </summary>
/// <summary>Shared conversion between Blender's horizontal FOV and SolidsSharp's vertical ViewAngleDeg.</summary>
public static class RenderCoordinateSystem
{
    public static double HorizontalFieldOfViewDegrees(Camera camera)
    {
        const double rad = Math.PI / 180;
        // Scaling the half-angle tangent by ViewSize widens or narrows the view; ViewSize has a
        // floor of 1e-6 so it never divides by zero.
        double halfHeight = Math.Tan(Math.Clamp(camera.CameraDefinition.ViewAngleDeg, 1d, 179d) * rad / 2) / Math.Max(1e-6, camera.CameraDefinition.ViewSize);
        return 2 * Math.Atan(halfHeight) / rad;
    }

    /// <summary>
    /// The inverse of ToZUp for each axis; ToZUp(FromZUp(v)) returns v.
    /// </summary>
    public static IwVector3d FromZUp(IwVector3d value, WorldUpAxis upAxis) => upAxis switch
    {
        WorldUpAxis.X => new IwVector3d(value.z, -value.x, -value.y),
        WorldUpAxis.Y => new IwVector3d(value.x, value.z, -value.y),
        WorldUpAxis.NegativeX => new IwVector3d(-value.z, -value.x, value.y),
        WorldUpAxis.NegativeY => new IwVector3d(value.x, -value.z, value.y),
        WorldUpAxis.NegativeZ => new IwVector3d(value.x, -value.y, -value.z),
        _ => value
    };

    public static IwVector3d ToZUp(IwVector3d value)
        => ToZUp(value, Global.EffectiveUpDirection);

    /// <summary>
    /// Up is normalised before mapping; unmatched values, including Z, pass through unchanged.
    /// </summary>
    public static IwVector3d ToZUp(IwVector3d value, WorldUpAxis upAxis)
        => WorldUpAxisUtility.Normalize(upAxis) switch
        {
            WorldUpAxis.X => new IwVector3d(-value.y, -value.z, value.x),
            WorldUpAxis.Y => new IwVector3d(value.x, -value.z, value.y),
            WorldUpAxis.NegativeX => new IwVector3d(-value.y, value.z, -value.x),
            WorldUpAxis.NegativeY => new IwVector3d(value.x, value.z, -value.y),
            WorldUpAxis.NegativeZ => new IwVector3d(value.x, -value.y, -value.z),
            _ => value
        };

    public static IwVector3f ToZUp(IwVector3f value)
    {
        var result = ToZUp(new IwVector3d(value.x, value.y, value.z));
        return new IwVector3f((float)result.x, (float)result.y, (float)result.z);
    }

    /// <summary>Converts a coordinate or normal whose z is up into glTF's y-up axis.</summary>
    public static IwVector3f ToGltf(float x, float y, float z)
    {
        var source = ToZUp(new IwVector3f(x, y, z));
        // Z-up to Y-up: (x, y, z) becomes (x, z, -y), keeping the space right-handed.
        return new IwVector3f(source.x, source.z, -source.y);
    }
}
