using Teltazo.SolidsSharp.Core;
using System.IO;

namespace Teltazo.VPGATopLevelObjects.Animation;

/// <summary>
/// Renderer-neutral rigid object transform stored by an animation keyframe.
/// </summary>
public sealed record IwObjectTransformPose
{
    /// <summary>
    /// Identity rigid pose.
    /// </summary>
    public static IwObjectTransformPose Identity { get; } = new();

    public IwCameraVector Translation { get; init; }
    public IwCameraRotation Rotation { get; init; } = new IwCameraRotation(0, 0, 0, 1);
    public IwCameraVector Scale { get; init; } = new IwCameraVector(1, 1, 1);
    public double Transparency { get; init; }

    /// <summary>
    /// Converts a renderer/application placement into a serializable rigid transform.
    /// </summary>
    public static IwObjectTransformPose FromPlacement(IwAxis2Placement placement)
    {
        // Validated here so a bad placement fails at conversion rather than later when saved or
        // played.
        IwObjectTransformPose result = new() { Translation = IwCameraVector.From(placement.Origin), Rotation = IwCameraRotation.From(placement), Scale = IwCameraVector.From(placement.Scale) };
        result.Validate();
        return result;
    }

    /// <summary>
    /// Converts this rigid transform to the renderer/application placement form.
    /// </summary>
    public IwAxis2Placement ToPlacement()
    {
        Validate();
        // Only the x and y axes are passed; the placement derives the third axis from them.
        var (xAxis, yAxis, _) = Rotation.Axes();
        return new IwAxis2Placement(Translation.ToVector(), xAxis, yAxis, Scale.ToVector());
    }

    /// <summary>
    /// Validates finite geometry values.
    /// </summary>
    public void Validate()
    {
        // Scale components must be strictly positive, above 1e-12, so the transform stays
        // invertible; zero or negative scale is rejected.
        if (!Translation.Valid() || !Rotation.Valid() || !Scale.Valid() || Scale.X <= 1E-12 || Scale.Y <= 1E-12 || Scale.Z <= 1E-12)
            throw new InvalidDataException("Invalid object transform in animation keyframe.");
        // Transparency must be finite and within 0 to 1 inclusive; NaN fails the IsFinite test.
        if (!double.IsFinite(Transparency) || Transparency < 0 || Transparency > 1)
            throw new InvalidDataException("Keyframe transparency must be between zero and one.");
    }
}
