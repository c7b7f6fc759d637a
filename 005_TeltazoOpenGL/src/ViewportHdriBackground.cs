using System.Numerics;

namespace Teltazo.OpenGL;

/// <summary>
/// Viewport-space framing of the app's equirectangular HDRI background. The
/// values are a plain data contract consumed by whichever backend draws the
/// background. Directions are in world space.
/// </summary>
public static class ViewportHdriBackground
{
    /// <summary>False means the solid background color (or none) is shown.</summary>
    public static bool Enabled { get; set; }

    /// <summary>Unit vector toward the right side of the screen.</summary>
    public static Vector3 Right { get; set; }

    /// <summary>Unit vector toward the top side of the screen.</summary>
    public static Vector3 Up { get; set; }

    /// <summary>Unit vector out of this viewing window toward the scene.</summary>
    public static Vector3 Forward { get; set; }

    /// <summary>Extent of an NDC x=1 sample.</summary>
    public static float TangentX { get; set; }

    /// <summary>Extent of an NDC y=1 sample.</summary>
    public static float TangentY { get; set; }

    /// <summary>Camera origin.</summary>
    public static Vector3 Eye { get; set; }
    /// <summary>
    /// Chooses between perspective framing from the tangents and orthographic framing from
    /// OrthographicHalfSize.
    /// </summary>
    public static bool Perspective { get; set; }
    /// <summary>
    /// Half extents of the orthographic view volume, used only when Perspective is false.
    /// </summary>
    public static Vector2 OrthographicHalfSize { get; set; }

    /// <summary>Optional horizontal-ground projection of the HDRI.</summary>
    public static bool GroundProjectionEnabled { get; set; }

    /// <summary>Ground plane as <c>(nx, ny, nz, offset)</c>.</summary>
    public static Vector4 GroundProjection { get; set; }

    /// <summary>Radius of the ground projection dome.</summary>
    public static float GroundDomeRadius { get; set; }

    /// <summary>Linear multiplier applied to the sampled HDRI colors.</summary>
    public static float Exposure { get; set; } = 1.0f;

    /// <summary>Viewport-only HDRI presentation transform.</summary>
    public static string DisplayTransform { get; set; }
        = "KhronosPbrNeutral-None";
}
