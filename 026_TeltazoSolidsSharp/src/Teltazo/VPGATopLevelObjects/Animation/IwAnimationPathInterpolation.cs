/*
 * Builds cubic Bézier segments for spatial animation paths and checks whether a key joins its two
 * neighboring segments smoothly. Controls takes a span's two keys, reads their points through the
 * caller's selector, and places the inner control points either at thirds of the chord or from
 * directional handles and neighbor-based velocities. The segment overload finds the span from the
 * segment's start key id and picks the eye, look-at or translation point. HasSmoothJoin reuses
 * Controls for Tangent spans and compares unit tangent directions on both sides of a key.
 */
namespace Teltazo.VPGATopLevelObjects.Animation;

public static class IwAnimationPathInterpolation
{
    public readonly record struct IwCurve(
        IwCameraVector Start,
        IwCameraVector StartControl,
        IwCameraVector EndControl,
        IwCameraVector End)
    {
        /// <summary>
        /// Cubic Bernstein form with t clamped to [0,1], so out-of-range times return the
        /// endpoints; at t = 0.5 the weights are 0.125, 0.375, 0.375 and 0.125.
        /// </summary>
        public IwCameraVector Evaluate(double t)
        {
            t = Math.Clamp(t, 0, 1);
            double inverse = 1 - t;
            return Start * (inverse * inverse * inverse)
                + StartControl * (3 * inverse * inverse * t)
                + EndControl * (3 * inverse * t * t)
                + End * (t * t * t);
        }
    }

    public static IwCurve Controls<T>(
        IReadOnlyList<T> keys,
        int span,
        Func<T, IwCameraVector> value,
        IwAnimationPathPoint point = IwAnimationPathPoint.Position)
        where T : IwAnimationKeyframe
    {
        // The span needs a following key, so a list of 3 keys allows spans 0 and 1 only.
        if (span < 0 || span + 1 >= keys.Count) throw new ArgumentOutOfRangeException(nameof(span));

        T start = keys[span];
        T end = keys[span + 1];
        IwCameraVector startPoint = value(start);
        IwCameraVector endPoint = value(end);
        double duration = end.Time - start.Time;
        // Zero, negative or NaN durations are rejected here because the velocities below divide by
        // duration.
        if (!double.IsFinite(duration) || duration <= 0) throw new InvalidDataException("Invalid path segment duration.");

        IwCameraVector chord = endPoint - startPoint;
        // Rate of change per time unit at key `at`, taken from the span just outside the current
        // segment: the previous span on the start side, the following span on the end side; with
        // no such span it falls back to this segment's average velocity.
        IwCameraVector Velocity(int at, bool startSide)
        {
            T key = keys[at];
            bool hasNeighbor = startSide ? at > 0 : at + 1 < keys.Count;
            if (!hasNeighbor) return chord * (1 / duration);

            int span = startSide ? at - 1 : at;
            string outgoingPath = keys[span].PathToNext;
            double localDuration = keys[span + 1].Time - keys[span].Time;
            // A Constant neighbor span gives zero velocity, so the control point collapses onto
            // the key.
            if (outgoingPath == "Constant") return default;
            if (outgoingPath == "Tangent" &&
                IwAnimationPathHandles.Offset(key, point, startSide is false) is { } handle)
            {
                // Spline velocity is the signed guide direction through this key.
                return handle * ((startSide ? -3 : 3) / localDuration);
            }
            // Both neighbors exist here because one of them is the other key of the current
            // segment. Central difference: points (0,0,0) at time 0 and (4,0,0) at time 2 give
            // velocity (2,0,0).
            if (outgoingPath == "Tangent" ||
                (outgoingPath == "3D spline" && point != IwAnimationPathPoint.CameraTarget))
            {
                // Without directional handles, neighboring keys define zero slope at corners.
                var previous = value(keys[at - 1]);
                var center = value(key);
                var next = value(keys[at + 1]);
                if (previous == center || center == next) return default;
                return (next - previous) * (1 / (keys[at + 1].Time - keys[at - 1].Time));
            }
            // Otherwise the neighbor span's own average velocity is used.
            return (value(keys[span + 1]) - value(keys[span])) * (1 / localDuration);
        }

        // Non-Tangent spans become straight lines, with controls at one and two thirds of the
        // chord, so Evaluate moves along the chord at even speed.
        if (start.PathToNext != "Tangent")
        {
            return new IwCurve(
                startPoint,
                startPoint + chord * 0.33333333333333331,
                endPoint - chord * 0.33333333333333331,
                endPoint);
        }

        // One inherited directional handle stays tangent-continuous; missing sides use local Velocity.
        IwCameraVector? startHandle = IwAnimationPathHandles.Offset(start, point, outgoing: true);
        IwCameraVector? endHandle = IwAnimationPathHandles.Offset(end, point, outgoing: false);
        // When the keys coincide within 1e-12 and neither has a handle, a flat curve avoids
        // leaning on velocities from distant neighbors.
        if (chord.LengthSquared() < 1E-24 && startHandle is null && endHandle is null)
        {
            return new IwCurve(startPoint, startPoint, endPoint, endPoint);
        }
        // Controls sit at the key plus or minus velocity × duration/3; velocity (3,0,0) over
        // duration 2 puts the start control 2 units past the start point.
        return new IwCurve(
            startPoint,
            startPoint + (startHandle ?? Velocity(span, startSide: true) * (duration / 3)),
            endPoint + (endHandle ?? Velocity(span + 1, startSide: false) * (-duration / 3)),
            endPoint);
    }

    public static IwCurve Controls(
        IwAnimationSegment segment,
        IwAnimationPathPoint point = IwAnimationPathPoint.Position)
    {
        if (segment?.Channel is null) throw new InvalidDataException("Choose a path segment.");
        IReadOnlyList<IwAnimationKeyframe> keys = segment.Channel.Keyframes;
        // Gives -1 when no key matches the start id, which the generic overload rejects as out of
        // range.
        int span = Array.FindIndex(keys.ToArray(), k => k.Id == segment.StartKeyframeId);
        return Controls(keys, span, key => key switch
        {
            IwObjectTransformKeyframe { } o when point == IwAnimationPathPoint.Position => o.Pose.Translation,
            IwCameraKeyframe { } c => point == IwAnimationPathPoint.Position ? c.View.Eye : c.View.LookAt,
            _ => throw new InvalidDataException("This channel has no spatial path.")
        }, point);
    }

    public static bool IsSpatial(IwAnimationSegment segment) =>
        segment?.Channel?.Kind is IwAnimationChannelKind.Transform or IwAnimationChannelKind.CameraView;

    public static bool HasSmoothJoin<T>(IReadOnlyList<T> keys, int at, Func<T, IwCameraVector> value)
        where T : IwAnimationKeyframe
    {
        // Direction into (outgoing false) or out of key `at` along the given span: Bézier end
        // tangents for Tangent spans, the chord for spans other than 3D spline, and for 3D spline
        // the central difference across `at`, which is zero if any adjacent points coincide.
        IwCameraVector Tangent(int span, bool outgoing)
        {
            IwCameraVector previous = value(keys[span]);
            IwCameraVector next = value(keys[span + 1]);
            if (keys[span].PathToNext == "Tangent")
            {
                IwCurve curve = Controls(keys, span, value);
                return outgoing ? curve.StartControl - curve.Start : curve.End - curve.EndControl;
            }
            if (keys[span].PathToNext != "3D spline") return next - previous;
            if (previous == next || value(keys[at - 1]) == value(keys[at]) || value(keys[at]) == value(keys[at + 1]))
            {
                return default;
            }
            return value(keys[at + 1]) - value(keys[at - 1]);
        }

        // The first and last keys have no join, and a Constant span on either side is treated as
        // never smooth.
        if (at <= 0 || at >= keys.Count - 1 ||
            keys[at - 1].PathToNext == "Constant" ||
            keys[at].PathToNext == "Constant")
        {
            return false;
        }

        IwCameraVector incoming = Tangent(at - 1, outgoing: false);
        IwCameraVector outgoingTangent = Tangent(at, outgoing: true);
        double incomingLength2 = incoming.LengthSquared();
        double outgoingLength2 = outgoingTangent.LengthSquared();
        // A zero or non-finite tangent means a stop or cusp, so no direction can be compared.
        if (!double.IsFinite(incomingLength2) ||
            !double.IsFinite(outgoingLength2) ||
            incomingLength2 <= 1E-24 || outgoingLength2 <= 1E-24)
        {
            return false;
        }

        // 3D spline CR tangents are magnitude-independent; compare their directions.
        IwCameraVector difference =
            incoming * (1 / Math.Sqrt(incomingLength2)) -
            outgoingTangent * (1 / Math.Sqrt(outgoingLength2));
        // The unit directions must match within 1e-6; incoming (2,0,0) and outgoing (5,0,0) both
        // normalize to (1,0,0) and count as smooth.
        return difference.LengthSquared() <= 1E-12;
    }
}
