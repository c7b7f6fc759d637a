/*
 * Evaluates camera animation. IwCameraAnimation takes keyframes sorted by time, finds the
 * bracketing pair, blends their poses with eased progress, and shapes the eye path by the
 * segment's path mode before passing the result through the sequence's ApplyCameraUp. A keyframe's
 * pose comes from its own stored fields or, when it links by id to a saved-view composition in the
 * same sequence, from evaluating that composition's keys at the same time, so evaluation can
 * recurse through compositions. IwCameraComposition keeps its keyframes as children and writes
 * edits into an existing key within one frame or into a new key. ValidateKeys checks a key list's
 * order, spacing and easing ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects.Animation;

public static class IwCameraAnimation
{
    public static IwCameraPose Evaluate(IReadOnlyList<IwCameraKeyframe> keys, double time, bool ignorePlaybackState = false)
    {
        // Only keys[0]'s channel, track and sequence are read, on behalf of the whole list;
        // ignorePlaybackState skips the enabled checks.
        if (!ignorePlaybackState && keys.Count > 0 && (keys[0].Channel?.Enabled == false || keys[0].Track?.Enabled == false)) return null;
        // Track time mapping happens before the key lookup, so keys are searched in mapped time;
        // with no track the time passes through unchanged.
        if (keys.Count > 0) time = keys[0].Track?.MapPlaybackTime(time, true) ?? time;
        IwCameraPose authored = EvaluateAuthored(keys, time);
        return keys.Count > 0 && keys[0].Sequence is { } sequence ? sequence.ApplyCameraUp(authored) : authored;
    }

    /// <summary>
    /// Requires keys in ascending Time order. Outside the key range the nearest end key is still
    /// evaluated at the given time, so a linked composition keeps animating.
    /// </summary>
    private static IwCameraPose EvaluateAuthored(IReadOnlyList<IwCameraKeyframe> keys, double time)
    {
        if (keys.Count == 0) return null;
        if (time <= keys[0].Time) return keys[0].EvaluateView(time);
        if (time >= keys[^1].Time) return keys[^1].EvaluateView(time);
        // Linear scan for the last key at or before time; it cannot run past the end because time
        // is below keys[^1].Time here. Example: key times 0, 2, 5 and time 3 give n = 1, blending
        // keys 1 and 2.
        int n = 0; while (keys[n + 1].Time <= time) n++;
        IwCameraKeyframe from = keys[n], to = keys[n + 1];
        // Constant holds the departing key's pose at that key's own time, so even a linked
        // composition does not advance during the segment.
        if (from.PathToNext == "Constant") return from.EvaluateView(from.Time);
        IwCameraPose fromPose = from.EvaluateView(time), toPose = to.EvaluateView(time);
        // Equal poses return early, except for Tangent, whose curve also depends on neighbouring
        // keys.
        if (time == from.Time || fromPose == toPose && from.PathToNext != "Tangent") return fromPose;
        double duration = to.Time - from.Time;
        (double easeOut, double easeIn) = IwAnimationTiming.Easing(keys, n);
        // The raw fraction is eased by Progress; e.g. time 3 between keys at 2 and 5 gives
        // fraction 1/3 before easing.
        double t = IwAnimationTiming.Progress((time - from.Time) / duration, easeOut, easeIn);
        // Linear eye blend is the default, and the fallback when a 3D spline segment has equal end
        // eyes.
        IwCameraVector eye = fromPose.Eye * (1 - t) + toPose.Eye * t;
        if (from.PathToNext == "Tangent")
            eye = IwAnimationPathInterpolation.Controls(keys, n, k => k.EvaluateView(time).Eye, IwAnimationPathPoint.Position).Evaluate(t);
        else if (from.PathToNext == "3D spline" && fromPose.Eye != toPose.Eye)
        {
            double t2 = t * t, t3 = t2 * t;
            // Cubic Hermite blend: at t = 0 the weights give fromPose.Eye, at t = 1 toPose.Eye;
            // tangents are multiplied by duration because EyeTangent returns change per unit time.
            eye = fromPose.Eye * (2 * t3 - 3 * t2 + 1) + toPose.Eye * (-2 * t3 + 3 * t2) +
                EyeTangent(n) * (duration * (t3 - 2 * t2 + t)) + EyeTangent(n + 1) * (duration * (t3 - t2));
        }
        // The look-at point follows the Tangent curve too, otherwise it is blended linearly.
        IwCameraVector target = from.PathToNext == "Tangent"
            ? IwAnimationPathInterpolation.Controls(keys, n, k => k.EvaluateView(time).LookAt, IwAnimationPathPoint.CameraTarget).Evaluate(t)
            : fromPose.LookAt * (1 - t) + toPose.LookAt * t;
        IwCameraRotation rotation = IwCameraRotation.Interpolate(fromPose.Rotation, toPose.Rotation, t);
        double distance = fromPose.TargetDistance * (1 - t) + toPose.TargetDistance * t;
        // Tolerances scale with the nearer target distance: distances 25 and 40 give pointLimit
        // 2.5e-7 and trajectoryLimit 1.25.
        double pointLimit = 1.0E-08 * Math.Min(fromPose.TargetDistance, toPose.TargetDistance);
        var targetDelta = fromPose.LookAt - toPose.LookAt;
        bool targetFixed = targetDelta.LengthSquared() <= pointLimit * pointLimit;
        // keepDistance holds when the target stays put or the two distances differ beyond
        // tolerance; the eye is then forced to the interpolated distance from the target.
        bool keepDistance = targetFixed || Math.Abs(fromPose.TargetDistance - toPose.TargetDistance) > pointLimit;
        if (targetFixed) target = fromPose.LookAt;
        // Up comes from the key's sequence or else the sequence owning the key's composition,
        // defaulting to +Y.
        IwCameraVector up = (from.Sequence ?? (from.Parent as IwCameraComposition)?.Parent as IwAnimationSequence)?.CameraUpLock?.Direction ?? new(0, 1, 0);
        // True when the two eyes differ by at most pointLimit along up, i.e. the move is level.
        bool levelEyeStart = Math.Abs(Dot(toPose.Eye - fromPose.Eye, up)) <= pointLimit;
        // Keeps the eye before the distance correction for LevelOrbit.
        IwCameraVector authoredSegment = eye;
        // path0 and path1 describe the target-to-eye offset as a line from the first pose's offset
        // to the second's.
        IwCameraVector path0 = fromPose.Eye - fromPose.LookAt, path1 = toPose.Eye - toPose.LookAt - path0;
        double closest = path0.X * path1.X + path0.Y * path1.Y + path0.Z * path1.Z;
        // closestT is where that line passes nearest the target, clamped to the segment, and 0
        // when both offsets are equal.
        double closestT = path1.LengthSquared() > 0 ? Math.Clamp(-closest / path1.LengthSquared(), 0, 1) : 0;
        double trajectoryLimit = 0.05 * Math.Min(fromPose.TargetDistance, toPose.TargetDistance);
        IwCameraVector closestPath = path0 + path1 * closestT;
        // If the offset line passes within 5% of the nearer distance of the target, or the eye
        // sits on the target, blending would swing through the target, so the eye is rebuilt along
        // the interpolated rotation's Z axis at the interpolated distance.
        if (closestPath.LengthSquared() < trajectoryLimit * trajectoryLimit ||
            (eye - target).LengthSquared() <= 1.0E-20)
        {
            eye = target + IwCameraVector.From(rotation.Axes().Z) * distance;
        }
        else if (keepDistance)
        {
            var dir = eye - target;
            // dir is nonzero here because a near-zero eye-to-target offset took the first branch.
            eye = target + dir * (distance / Math.Sqrt(dir.LengthSquared()));
        }
        if (levelEyeStart)
        {
            if (keepDistance)
            {
                // LevelOrbit is used only when the start eye's height above the target along up is
                // within the radius.
                if (Math.Abs(Dot(fromPose.Eye - target, up)) <= distance)
                    eye = LevelOrbit(authoredSegment, target, fromPose.Eye, toPose.Eye, up, distance, t);
            }
            else
            {
                // Without keepDistance the eye is moved back to the start eye's height along up;
                // if that lands on the target, LevelOrbit picks a point instead.
                eye += up * Dot(fromPose.Eye - eye, up);
                if ((eye - target).LengthSquared() <= 1.0E-20)
                    eye = LevelOrbit(eye, target, fromPose.Eye, toPose.Eye, up, distance, t);
            }
        }
        // Rotation, view angle and view size blend with t, but Perspective is taken from the
        // departing key.
        return new IwCameraPose { Rotation = rotation, ViewAngle = fromPose.ViewAngle * (1 - t) + toPose.ViewAngle * t,
            ViewSize = fromPose.ViewSize * (1 - t) + toPose.ViewSize * t, Perspective = fromPose.Perspective }.WithPoints(eye, target);

        IwCameraVector EyeAt(int index) => keys[index].EvaluateView(time).Eye;
        // Finite-difference eye velocity: one-sided at the list ends, central elsewhere, and zero
        // when a key repeats a neighbour's eye. Example: eyes at x 0, 4, 6 at times 0, 2, 4 give a
        // tangent at index 1 of (6 - 0) / 4 = 1.5.
        IwCameraVector EyeTangent(int index)
        {
            if (index == 0) return (EyeAt(1) - EyeAt(0)) * (1 / (keys[1].Time - keys[0].Time));
            if (index == keys.Count - 1)
                return (EyeAt(index) - EyeAt(index - 1)) * (1 / (keys[index].Time - keys[index - 1].Time));
            if (EyeAt(index - 1) == EyeAt(index) || EyeAt(index) == EyeAt(index + 1)) return default;
            return (EyeAt(index + 1) - EyeAt(index - 1)) * (1 / (keys[index + 1].Time - keys[index - 1].Time));
        }
    }
    private static double Dot(IwCameraVector a, IwCameraVector b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static IwCameraVector Cross(IwCameraVector a, IwCameraVector b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    /// <summary>
    /// Places the eye on a level circle around the up axis through the target, at the start eye's
    /// height along up.
    /// </summary>
    private static IwCameraVector LevelOrbit(IwCameraVector eye, IwCameraVector target,
        IwCameraVector start, IwCameraVector end, IwCameraVector up, double radius, double t)
    {
        double vertical = Dot(start - target, up);
        var center = target + up * vertical;
        IwCameraVector Horizontal(IwCameraVector value) { var offset = value - center; return offset - up * Dot(offset, up); }
        // Circle radius is sqrt(radius² - height²), clamped at 0; e.g. radius 5 and height 3 give
        // z = 4.
        double zSquared = Math.Max(0, (radius - Math.Abs(vertical)) * (radius + Math.Abs(vertical)));
        double z = Math.Sqrt(zSquared);
        // When the height reaches the radius, the circle shrinks to its centre, which is returned.
        if (z == 0) return center;
        var start2 = Horizontal(start);
        var end2 = Horizontal(end);
        var eye2 = Horizontal(eye);
        double startLength = Math.Sqrt(start2.LengthSquared());
        double endLength = Math.Sqrt(end2.LengthSquared());
        var chord = end2 - start2;
        double closestT = chord.LengthSquared() > 0
            ? Math.Clamp(-Dot(start2, chord) / chord.LengthSquared(), 0, 1) : 0;
        double trajectoryLimit = 0.05 * Math.Min(startLength, endLength);
        // When both level offsets are nonzero and the chord between them passes near the axis, or
        // the given eye lies on the axis, the direction sweeps by angle·t around up instead of
        // following the chord.
        if (startLength > 1.0E-10 && endLength > 1.0E-10 &&
            ((start2 + chord * closestT).LengthSquared() < trajectoryLimit * trajectoryLimit || eye2.LengthSquared() <= 1.0E-20))
        {
            var from = start2 * (1 / startLength);
            var to = end2 * (1 / endLength);
            // cos takes the up component of the cross product and sin the dot product; Atan2(cos,
            // sin) gives the signed turn from start to end.
            double cos = Dot(up, Cross(from, to));
            double sin = Math.Clamp(Dot(from, to), -1, 1);
            // Exactly opposite directions resolve to a turn of +π.
            double angle = Math.Abs(cos) < 1.0E-12 && sin < 0 ? Math.PI : Math.Atan2(cos, sin);
            eye2 = from * Math.Cos(angle * t) + Cross(up, from) * Math.Sin(angle * t);
        }
        // If the direction is still degenerate, the longer of the start and end offsets is used.
        if (eye2.LengthSquared() <= 1.0E-20) eye2 = startLength > endLength ? start2 : end2;
        if (eye2.LengthSquared() <= 1.0E-20)
        {
            // Last resort: X unless up is nearly along X, in which case Z, with its up component
            // removed.
            var axis = Math.Abs(up.X) < 0.8 ? new IwCameraVector(1, 0, 0) : new IwCameraVector(0, 0, 1);
            eye2 = axis - up * Dot(axis, up);
        }
        // The chosen direction is scaled to the circle radius z.
        return center + eye2 * (z / Math.Sqrt(eye2.LengthSquared()));
    }

    /// <summary>
    /// Throws InvalidDataException at the first bad key. Keys must rise in time with gaps of at
    /// least 1/fps less 1e-9 (about 0.0333 at 30 fps), have unique ids, times in [0, length],
    /// easing from 0 to 100 and a known path mode. A null list or more than 10000 keys is rejected;
    /// an empty list passes.
    /// </summary>
    internal static void ValidateKeys(IReadOnlyList<IwCameraKeyframe> keys, double length, int fps)
    {
        if (keys == null || keys.Count > 10000) throw new InvalidDataException("Invalid camera keyframes.");
        var ids = new HashSet<Guid>(); double previous = double.MinValue;
        foreach (IwCameraKeyframe key in keys)
        {
            if (key == null || key.Id == Guid.Empty || !ids.Add(key.Id) || !double.IsFinite(key.Time) ||
                key.Time < 0 || key.Time > length || key.Time - previous < 1.0 / fps - 1.0E-09 ||
                key.View == null || !double.IsFinite(key.EaseIn) || !double.IsFinite(key.EaseOut) ||
                key.EaseIn < 0 || key.EaseIn > 100 || key.EaseOut < 0 || key.EaseOut > 100 ||
                key.PathToNext is not ("Linear" or "3D spline" or "Tangent" or "Constant"))
                throw new InvalidDataException("Invalid camera keyframe timing or interpolation settings.");
            // previous advances only past accepted keys, which the spacing check compares against.
            key.Validate(length); key.View.Validate(); previous = key.Time;
        }
    }
}

[Serializable]
[PersistedContract("psiw.camera-composition", 1)]
public sealed class IwCameraComposition : GraphNode
{
    public IwCameraComposition() : this(null) { }
    public IwCameraComposition(GraphNode parent) : base(parent) { Name = "Saved view"; IsCollapsedInTree = true; }
    /// <summary>
    /// Sorting runs again on every access, which is why SetView reads it once into a local.
    /// </summary>
    public IReadOnlyList<IwCameraKeyframe> Keys => GetChildren().OfType<IwCameraKeyframe>().OrderBy(k => k.Time).ToArray();
    public IwCameraPose Evaluate(double time) => IwCameraAnimation.Evaluate(Keys, time);
    /// <summary>
    /// pose.Validate runs before any change, so an invalid pose leaves the keys untouched.
    /// </summary>
    public void SetView(double time, IwCameraPose pose, bool animate)
    {
        pose.Validate();
        if (!double.IsFinite(time) || time < 0 || time > 24 * 60 * 60)
            throw new InvalidDataException("Invalid source camera keyframe time.");
        var keys = Keys; double frame = 1.0 / ((Parent as IwAnimationSequence)?.FramesPerSecond ?? 30);
        // With animate, time snaps to the nearest frame (fps from the parent sequence, else 30):
        // at 30 fps, 1.02 rounds to frame 31, about 1.0333. Without it, the first key's time is
        // used, or 0 when there are no keys.
        double at = animate ? Math.Round(Math.Max(0, time) / frame) * frame : keys.FirstOrDefault()?.Time ?? 0;
        IwCameraKeyframe existing = keys.FirstOrDefault(k => Math.Abs(k.Time - at) < frame - 1.0E-09);
        // A new key is created with this composition as parent when none lies within one frame.
        existing ??= new IwCameraKeyframe(this) { Time = at };
        existing.View = pose;
    }
}

[Serializable]
[PersistedContract("psiw.camera-composition-reference", 1)]
public sealed class IwCameraCompositionReference : GraphNode
{
    public IwCameraCompositionReference() : this(null) { }
    public IwCameraCompositionReference(GraphNode parent) : base(parent) { Name = "Source view"; }
    [field: PersistedField(1, "\"00000000-0000-0000-0000-000000000000\"")]
    public Guid CompositionId { get; set; }
}

[Serializable]
[PersistedContract("psiw.camera-keyframe", 1)]
public sealed class IwCameraKeyframe : IwAnimationKeyframe
{
    /// <summary>
    /// Null means the position-dependent default: 20 for the first key's departure and the last
    /// key's arrival, 0 otherwise.
    /// </summary>
    [PersistedField(1, "null")] private double? arrivalEasing;
    [PersistedField(2, "null")] private double? departureEasing;
    [PersistedField(3, "[0,0,0]")] private IwVector3d eye;
    [PersistedField(4, "[0,0,0,1]")] private IwVector4d rotation = new(0, 0, 0, 1);
    [PersistedField(5, "25")] private double targetDistance = 25.0;
    [PersistedField(6, "20")] private double viewAngle = 20.0;
    [PersistedField(7, "1")] private double viewSize = 1.0;
    [PersistedField(8, "false")] private bool perspective;
    public IwCameraKeyframe() : this(null) { }
    public IwCameraKeyframe(GraphNode parent) : base(parent) { Name = "Camera keyframe"; }
    /// <summary>
    /// Turning a default off freezes the current effective value; e.g. a last key's arrival easing
    /// stays 20.
    /// </summary>
    public bool UseDefaultArrivalEasing { get => !arrivalEasing.HasValue; set => arrivalEasing = value ? null : EaseIn; }
    public bool UseDefaultDepartureEasing { get => !departureEasing.HasValue; set => departureEasing = value ? null : EaseOut; }
    public override double EaseIn { get => ArrivalEasing(IsEndpoint(false)); set => arrivalEasing = value; }
    public override double EaseOut { get => DepartureEasing(IsEndpoint(true)); set => departureEasing = value; }
    internal double ArrivalEasing(bool last) => arrivalEasing ?? (last ? 20.0 : 0.0);
    internal double DepartureEasing(bool first) => departureEasing ?? (first ? 20.0 : 0.0);
    /// <summary>
    /// A keyframe without a parent, or the only one, counts as neither end, so both of its defaults
    /// are 0.
    /// </summary>
    private bool IsEndpoint(bool first)
    {
        var siblings = Parent?.GetChildren().OfType<IwCameraKeyframe>().OrderBy(k => k.Time).ToArray();
        return siblings is { Length: > 1 } && ReferenceEquals(this, first ? siblings[0] : siblings[^1]);
    }
    /// <summary>
    /// Matches the first reference child's id against the owning sequence's compositions by
    /// UniqueGUID; the result is null without a sequence, a reference or a match.
    /// </summary>
    public IwCameraComposition Composition =>
        Sequence is { } sequence &&
        GetChildren().OfType<IwCameraCompositionReference>().FirstOrDefault() is { } link
            ? sequence.CameraCompositions.FirstOrDefault(composition => composition.UniqueGUID == link.CompositionId)
            : null;
    public IwCameraPose StoredView => new() { Eye = new(eye.x, eye.y, eye.z), Rotation = new(rotation.x, rotation.y, rotation.z, rotation.w),
        TargetDistance = targetDistance, ViewAngle = viewAngle, ViewSize = viewSize, Perspective = perspective };
    /// <summary>
    /// Falls back to the stored fields when no composition resolves.
    /// </summary>
    public IwCameraPose EvaluateView(double time) => Composition?.Evaluate(time) ?? StoredView;
    public IwCameraPose View
    {
        get => EvaluateView(Time);
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            value.Validate();
            // A linked composition receives the edit, animated only when it already has several
            // keys, so a single-key composition just has that key overwritten.
            if (Composition is { } composition) composition.SetView(Time, value, composition.Keys.Count > 1);
            else
            {
                eye = new(value.Eye.X, value.Eye.Y, value.Eye.Z);
                rotation = new(value.Rotation.X, value.Rotation.Y, value.Rotation.Z, value.Rotation.W);
                targetDistance = value.TargetDistance; viewAngle = value.ViewAngle; viewSize = value.ViewSize;
                perspective = value.Perspective;
            }
        }
    }
}
