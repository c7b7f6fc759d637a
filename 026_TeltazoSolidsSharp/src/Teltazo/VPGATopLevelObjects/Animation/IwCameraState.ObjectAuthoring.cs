/*
 * Supports animation authoring for cameras and objects. A graph node stores a normalized camera up
 * direction, and a small vector value type is used at its public boundary. A static evaluator
 * combines each object track's opacity or transparency channel with its keyframed transparency
 * into one multiplier per object ID. The up-constraint setter and Validate share one check, so a
 * stored direction is finite, bounded and nonzero.
 */
namespace Teltazo.VPGATopLevelObjects.Animation;

using System.Text.Json.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

/// <summary>Non-time-bearing, constant-up-vector constraint.
/// </summary>
[Serializable]
[PersistedContract("psiw.camera-up-constraint", 1)]
public sealed class IwCameraUpConstraint : GraphNode {
    public IwCameraUpConstraint() : this(null) { }
    /// <summary>
    /// The initializer runs before either constructor body, so a new constraint starts pointing
    /// along +Y, matching the persisted default.
    /// </summary>
    [PersistedField(1, "[0,1,0]")] IwVector3d direction = new(0, 1, 0);
    public IwCameraUpConstraint(GraphNode parent) : base(parent) { Name = "Camera up lock"; }
    public IwCameraVector Direction {
        get => IwCameraVector.From(direction);
        set {
            ValidateDirection(value);
            // The unit vector is stored rather than the input, so (0, 2, 0) is kept as (0, 1, 0).
            direction = value.ToVector() / Math.Sqrt(value.LengthSquared());
        }
    }
    internal static void ValidateDirection(IwCameraVector value) {
        // Valid caps each component at 1e15 in magnitude, and the squared-length bound rejects
        // vectors shorter than 1e-10.
        if (!value.Valid() || value.LengthSquared() <= 1e-20)
            throw new InvalidDataException("Enter a finite, nonzero camera up vector.");
    }
    public void Validate() => ValidateDirection(Direction);
}

public readonly record struct IwCameraVector(double X, double Y, double Z) {
    public static IwCameraVector operator +(IwCameraVector a, IwCameraVector b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static IwCameraVector operator -(IwCameraVector a, IwCameraVector b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static IwCameraVector operator *(IwCameraVector a, double b) => new(a.X * b, a.Y * b, a.Z * b);
    internal static IwCameraVector From(IwVector3d v) => new(v.x, v.y, v.z);
    internal IwVector3d ToVector() => new(X, Y, Z);
    public double LengthSquared() => X * X + Y * Y + Z * Z;
    internal bool Valid() => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z) && Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z))) <= 1e15;
}

public static class IwObjectOpacityAnimation {
    public static IReadOnlyDictionary<Guid, double> Evaluate(IwAnimationSequence sequence, double time)
        => Evaluate(sequence, time, null);

    /// <summary>Multiplies the opacity of every track bound to an object.
    /// The optional sampleTime maps the sequence time to each track's time.</summary>
    public static IReadOnlyDictionary<Guid, double> Evaluate(
        IwAnimationSequence sequence, double time,
        Func<IwAnimationTrack, double, double> sampleTime) {
        ArgumentNullException.ThrowIfNull(sequence);
        if (!double.IsFinite(time)) throw new ArgumentOutOfRangeException(nameof(time));
        Dictionary<Guid, double> opacity = [];
        foreach (IwAnimationTrack track in sequence.ObjectTracks) {
            // Without a mapper, every track uses the sequence time unchanged.
            double valueTime = sampleTime?.Invoke(track, time) ?? time;
            // An opacity channel wins; otherwise a transparency channel is read as 1 minus its
            // value; with neither, value stays null.
            double? value = track.Channels.FirstOrDefault(c => c.Kind == IwAnimationChannelKind.Opacity)?.EvaluateScalar(valueTime)
                ?? (track.Channels.FirstOrDefault(c => c.Kind == IwAnimationChannelKind.Transparency)
                    ?.EvaluateScalar(valueTime) is double transparency ? 1 - transparency : null);
            double keyframedTransparency = EvaluateKeyframeTransparency(track, valueTime);
            // A track with no opacity data and no keyframed transparency leaves its objects out of
            // the result entirely.
            if (value is null && keyframedTransparency == 0) continue;
            // Example: channel opacity 0.8 and keyframed transparency 0.5 give 0.8 × 0.5 = 0.4;
            // with no channel the first factor is 1.
            double current = Math.Clamp(value ?? 1, 0, 1) * (1 - keyframedTransparency);
            // Distinct keeps an ID listed twice on one track from being multiplied twice, while
            // separate tracks on the same object compound: 0.4 from one and 0.5 from another give
            // 0.2.
            foreach (Guid id in track.ObjectIds.Distinct())
                opacity[id] = opacity.GetValueOrDefault(id, 1) * current;
        }
        return opacity;
    }

    static double EvaluateKeyframeTransparency(IwAnimationTrack track, double time) {
        // Zero transparency means no change, so disabled tracks or channels contribute nothing.
        if (!track.Enabled || track.PrimaryChannel?.Enabled == false || !double.IsFinite(time)) return 0;
        var keys = track.ObjectTransformKeys;
        if (keys.Count == 0) return 0;
        time = track.MapPlaybackTime(time, true);
        if (time <= keys[0].Time) return keys[0].Transparency;
        if (time >= keys[^1].Time) return keys[^1].Transparency;
        int lower = 0;
        while (keys[lower + 1].Time <= time) lower++;
        var low = keys[lower];
        var high = keys[lower + 1];
        if (low.PathToNext == "Constant") return low.Transparency;
        var timing = IwAnimationTiming.Easing(keys, lower);
        // Example: keys at 1 and 3 with time 2 give alpha 0.5 before easing; the eased blend is
        // then clamped to 0..1.
        double alpha = (time - low.Time) / (high.Time - low.Time);
        double eased = IwAnimationTiming.Progress(alpha, timing.Departure, timing.Arrival);
        return Math.Clamp(low.Transparency * (1 - eased) + high.Transparency * eased, 0, 1);
    }
}

/// <summary>Non-time-bearing sentinel for an automatic object transform
/// endpoint. It has no authored pose fields.
/// </summary>
[Serializable]
[PersistedContract("psiw.object-transform-automatic-endpoint", 1)]
public sealed class IwObjectTransformAutomaticEndpoint : GraphNode {
    public IwObjectTransformAutomaticEndpoint() : this(null) { }
    public IwObjectTransformAutomaticEndpoint(GraphNode parent) : base(parent) { Name = "Automatic object endpoint"; IsCollapsedInTree = true; }
}
