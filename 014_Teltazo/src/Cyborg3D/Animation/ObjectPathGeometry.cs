/*
 * Builds on-screen motion paths for animated objects and turns dragged path positions back into
 * keyframe translations. Create walks each displayed object track and samples times between the
 * sequence's key times. At each sample and each visible key it records the averaged world-space
 * center of the track's members, caching preview deltas per sequence and time. Evaluate computes
 * the same center for one time on demand. MovedPose inverts it: it samples the center at unit
 * translations and solves a linear system of up to three unknowns for the translation that reaches
 * a target point.
 */
using System.IO;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>
/// Instances come only from FromPaths or Create, and Paths is set once through its private init.
/// </summary>
internal sealed class ObjectPathGeometry
{
    internal Path[] Paths { get; private init; } = [];

    /// <summary>
    /// A keyframe's position on a path; ObjectId is set only when the path follows a single object.
    /// </summary>
    internal sealed record Marker(Guid KeyId, Guid? ObjectId, double Time, IwVector3d Position);

    /// <summary>
    /// Samples[i] is the center at Times[i]. StepEdges and SpanStarts are indexed against the same
    /// Times list, and SpanStarts holds indices of times that exactly equal a segment start.
    /// </summary>
    internal sealed record Path(
        Guid TrackId,
        Guid? ObjectId,
        int ColorIndex,
        IwVector3d[] Samples,
        Marker[] Keys,
        double[] Times,
        bool[] StepEdges,
        IReadOnlySet<int> SpanStarts);

    internal static ObjectPathGeometry FromPaths(Path[] paths) =>
        new() { Paths = paths };

    /// <summary>
    /// Scales each coordinate by the matching scale component before applying its axis; for
    /// example, point (1,0,0) with scale x of 2 gives Origin + XAxis*2.
    /// </summary>
    internal static IwVector3d Transform(IwAxis2Placement placement, IwVector3d point) =>
        placement.Origin
        + (placement.XAxis * (point.x * placement.Scale.x))
        + (placement.YAxis * (point.y * placement.Scale.y))
        + (placement.ZAxis * (point.z * placement.Scale.z));

    /// <summary>
    /// Uses the authored world matrix with no animation deltas, and falls back to the local origin
    /// when the authored bounds are invalid.
    /// </summary>
    internal static IwVector3d Center(AbsGeometricObject item) =>
        item.AuthoredWorldTransformMatrix.TransformPoint(
            AssemblyTransforms.AuthoredLocalBounds(item).IsValid()
                ? AssemblyTransforms.AuthoredLocalBounds(item).Center()
                : IwVector3d.Zero);

    /// <summary>
    /// Duplicate ids are dropped, MirrorExplode keeps only the driver id, and Shared keeps just the
    /// first id before any lookup. Ids that do not resolve to a live, moveable, visible geometric
    /// object are discarded, so the result may be empty.
    /// </summary>
    internal static AbsGeometricObject[] Members(PlatformContext context, IwAnimationTrack track) =>
        [.. track.ObjectIds
            .Distinct()
            .Where(id =>
                track.TransformMode != IwObjectTransformMode.MirrorExplode ||
                id == track.MirrorExplodeDriverId)
            .Take(track.TransformMode == IwObjectTransformMode.Shared ? 1 : int.MaxValue)
            .Select(id => context.GetChildByGuid(id))
            .OfType<AbsGeometricObject>()
            .Where(item => !item.IsDisposed && item.IsMoveable && item.IsNodeVisible)];

    /// <summary>
    /// In Shared mode each member becomes its own single-object group; otherwise all members form
    /// one group, and nothing is yielded when there are none.
    /// </summary>
    internal static IEnumerable<AbsGeometricObject[]> PathMembers(PlatformContext context, IwAnimationTrack track)
    {
        var members = Members(context, track);
        if (track.TransformMode == IwObjectTransformMode.Shared)
            foreach (var member in members)
                yield return [member];
        else if (members.Length != 0)
            yield return members;
    }

    /// <summary>
    /// A null objectId keeps the whole group; a given id narrows it to that member, which may leave
    /// it empty and make GroupCenter throw.
    /// </summary>
    private static AbsGeometricObject[] EditingMembers(
        PlatformContext context,
        IwAnimationTrack track,
        Guid? objectId)
    {
        var members = Members(context, track);
        return objectId is not { } id
            ? members
            : [.. members.Where(item => item.UniqueGUID == id)];
    }

    /// <summary>
    /// Averages the world-space centers of the members' authored bounds after applying the deltas;
    /// two members centered at (0,0,0) and (2,4,0) give (1,2,0).
    /// </summary>
    private static IwVector3d GroupCenter(
        IReadOnlyList<AbsGeometricObject> members,
        IReadOnlyDictionary<Guid, IwAxis2Placement> deltas)
    {
        // Also keeps the division below from dividing by a zero count.
        if (members.Count == 0)
            throw new InvalidDataException("This motion has no visible objects to display or move.");
        var sum = IwVector3d.Zero;
        foreach (var member in members)
        {
            var center = AssemblyTransforms.AuthoredLocalBounds(member).IsValid()
                ? AssemblyTransforms.AuthoredLocalBounds(member).Center()
                : IwVector3d.Zero;
            sum += AssemblyTransforms.WorldAt(member, deltas).TransformPoint(center);
        }
        return sum / members.Count;
    }

    /// <summary>
    /// Evaluates within the track's own sequence. The edited track is previewed at the raw time
    /// while every other track goes through the editor's preview-time mapping. The optional
    /// override track and pose are passed on to the preview evaluation.
    /// </summary>
    internal static IwVector3d Evaluate(
        AnimationEditor editor,
        PlatformContext context,
        IwAnimationTrack track,
        double time,
        IwAnimationTrack? overrideTrack = null,
        IwObjectTransformPose? overridePose = null,
        Guid? objectId = null) =>
        GroupCenter(
            EditingMembers(context, track, objectId),
            ObjectTransformAnimation.EvaluatePreviewDeltas(
                (IwAnimationSequence)track.Parent!,
                context,
                time,
                overrideTrack ?? track,
                overridePose,
                (sample, at) => ReferenceEquals(sample, track)
                    ? at
                    : editor.ObjectPreviewTime(sample, at),
                true));

    /// <summary>
    /// Unlike the track overload, this uses the editor's sequence and maps every track's time
    /// through ObjectPreviewTime.
    /// </summary>
    internal static IwVector3d Evaluate(
        AnimationEditor editor,
        PlatformContext context,
        AbsGeometricObject item,
        double time,
        IwAnimationTrack? overrideTrack = null,
        IwObjectTransformPose? overridePose = null)
    {
        var deltas = ObjectTransformAnimation.EvaluatePreviewDeltas(
            editor.Sequence,
            context,
            time,
            overrideTrack,
            overridePose,
            editor.ObjectPreviewTime,
            true);
        return GroupCenter([item], deltas);
    }

    internal static ObjectPathGeometry Create(
        AnimationEditor editor,
        PlatformContext context,
        IEnumerable<IwAnimationTrack>? tracks = null)
    {
        var paths = new List<Path>();
        var samples = new Dictionary<
            (IwAnimationSequence Sequence, Guid TrackId, double Time),
            IReadOnlyDictionary<Guid, IwAxis2Placement>>();
        var batches = new Dictionary<IwAnimationSequence, ObjectTransformAnimation.PreviewEvaluationBatch>();

        // Memoizes deltas by sequence, track key and time, so the samples and markers of every
        // path in a sequence reuse earlier evaluations.
        IwVector3d ObjectGroupCenter(
            IwAnimationSequence sequence,
            IwAnimationTrack displayed,
            AbsGeometricObject[] members,
            double time)
        {
            // Tracks that are held, disabled, or whose primary channel is not enabled get their
            // own cache entry. All other tracks of a sequence share the Guid.Empty entry, and so
            // share one evaluation per time.
            var trackKey = editor.IsObjectTrackHeld(displayed) || !displayed.Enabled || displayed.PrimaryChannel?.Enabled != true
                ? displayed.Id
                : Guid.Empty;
            if (!samples.TryGetValue((sequence, trackKey, time), out var deltas))
            {
                // One preview batch per sequence, created on first use and reused for later times
                // and tracks.
                if (!batches.TryGetValue(sequence, out var batch))
                    batches[sequence] = batch = new ObjectTransformAnimation.PreviewEvaluationBatch(sequence, context);
                samples[(sequence, trackKey, time)] = deltas = batch.Evaluate(
                    time,
                    displayed,
                    (sample, at) => ReferenceEquals(sample, displayed)
                        ? at
                        : editor.ObjectPreviewTime(sample, at));
            }
            return GroupCenter(members, deltas);
        }

        foreach (var track in tracks ?? editor.DisplayedObjectTracks)
        {
            var sequence = (IwAnimationSequence)track.Parent!;
            // Only visible keys become markers, and a track with none is skipped entirely.
            var keys = track.ObjectTransformKeys.Where(k => k.IsNodeVisible).ToArray();
            if (keys.Length == 0)
                continue;
            var members = Members(context, track);
            if (members.Length == 0)
                continue;
            // Includes key times from every object track in the sequence that fall within this
            // track's range, plus the range ends, so each such time is itself a sample time.
            var breakpoints = sequence.ObjectTracks
                .SelectMany(t => t.ObjectTransformKeys)
                .Select(k => k.Time)
                .Where(t => t >= track.Start && t <= track.End)
                .Append(track.Start)
                .Append(track.End)
                .Distinct()
                .Order()
                .ToArray();
            // Aims for about 2000 samples in all, with at most 24 per span, using integer
            // division. For example, 3 breakpoints give 2000/2 clamped to 24, 201 give 10, and
            // 2001 or more give 1.
            var samplesPerSpan = Math.Clamp(2000 / Math.Max(1, breakpoints.Length - 1), 1, 24);
            var times = new List<double>();
            // Each span adds samples at fractions 0, 1/n, … (n-1)/n of its length, leaving its
            // right end to the next span. Appending the last breakpoint gives spans*n+1 times in
            // all, or one time when start equals end.
            for (var index = 0; index + 1 < breakpoints.Length; index++)
                for (var sample = 0; sample < samplesPerSpan; sample++)
                    times.Add(breakpoints[index] + ((breakpoints[index + 1] - breakpoints[index]) * sample / samplesPerSpan));
            times.Add(breakpoints[^1]);
            var stepEdges = AnimationPathDrawing.StepEdges(times, track.Segments);
            var starts = track.Segments.Select(segment => segment.Start).ToHashSet();
            // Exact equality holds where a segment start is a breakpoint, since the first sample
            // of each span is the breakpoint itself.
            var spanStarts = Enumerable.Range(0, times.Count)
                .Where(i => starts.Contains(times[i]))
                .ToHashSet();
            // Every path from one track shares the same times, step edges and span starts.
            foreach (var pathMembers in track.TransformMode == IwObjectTransformMode.Shared
                         ? members.Select(item => new[] { item })
                         : [members])
            {
                // A single-member path carries its object id on the path and its markers; a group
                // path uses null.
                var objectId = pathMembers.Length == 1 ? pathMembers[0].UniqueGUID : (Guid?)null;
                paths.Add(new Path(
                    track.Id,
                    objectId,
                    track.ColorIndex,
                    [.. times.Select(t =>
                        ObjectGroupCenter(sequence, track, pathMembers, t))],
                    [.. keys.Select(k => new Marker(
                        k.Id,
                        objectId,
                        k.Time,
                        ObjectGroupCenter(sequence, track, pathMembers, k.Time)))],
                    [.. times],
                    stepEdges,
                    spanStarts));
            }
        }
        return new ObjectPathGeometry { Paths = [.. paths] };
    }

    /// <summary>
    /// Samples the group center at the key's time with candidate translations; only the key's track
    /// uses the raw time. Fixed axes are allowed only for one object of a Shared track.
    /// </summary>
    internal static IwObjectTransformPose MovedPose(
        AnimationEditor editor,
        PlatformContext context,
        IwObjectTransformKeyframe key,
        IwVector3d position,
        Guid? objectId = null,
        IwObjectTransformPose? pose = null)
    {
        var members = EditingMembers(context, key.Track, objectId);
        pose ??= key.Pose;
        return MovedPose(
            pose,
            position,
            translation => GroupCenter(
                members,
                ObjectTransformAnimation.EvaluatePreviewDeltas(
                    editor.Sequence,
                    context,
                    key.Time,
                    key.Track,
                    pose with { Translation = translation },
                    (sample, at) => ReferenceEquals(sample, key.Track)
                        ? at
                        : editor.ObjectPreviewTime(sample, at),
                    true)),
            allowFixedAxes: objectId is not null && key.Track.TransformMode == IwObjectTransformMode.Shared);
    }

    internal static IwObjectTransformPose MovedPose(
        IwObjectTransformPose pose,
        IwVector3d position,
        Func<IwCameraVector, IwVector3d> sample,
        bool allowFixedAxes = false)
    {
        // Treats the center as affine in the translation. Origin is the center at the default
        // translation, and x, y, z are how far it moves per unit along each translation axis.
        var origin = sample(new());
        var x = sample(new(1, 0, 0)) - origin;
        var y = sample(new(0, 1, 0)) - origin;
        var z = sample(new(0, 0, 1)) - origin;
        var target = position - origin;
        var basis = new[] { x, y, z };
        // An axis that moves the center by 1e-12 or less counts as fixed.
        var independentAxes = Enumerable.Range(0, 3)
            .Where(i => basis[i].Length() > 1e-12)
            .ToArray();
        // The fixed components keep the pose's current values, and only the free ones are solved,
        // by least squares. With no free axis the translation is unchanged; with three, control
        // falls through to the full solve.
        if (allowFixedAxes && independentAxes.Length < 3)
        {
            var values = new[] { pose.Translation.X, pose.Translation.Y, pose.Translation.Z };
            if (independentAxes.Length == 1)
            {
                var axis = basis[independentAxes[0]];
                // This is a projection onto the one free axis: axis (2,0,0) and target (3,1,0)
                // give 6/4 = 1.5.
                values[independentAxes[0]] = target.Dot(axis) / axis.Dot(axis);
            }
            else if (independentAxes.Length == 2)
            {
                var first = basis[independentAxes[0]];
                var second = basis[independentAxes[1]];
                var aa = first.Dot(first);
                var ab = first.Dot(second);
                var bb = second.Dot(second);
                // This is the Gram determinant of the two axes. Comparing it with aa*bb rejects
                // near-parallel axes whatever their lengths.
                var denominator = aa * bb - (ab * ab);
                if (!double.IsFinite(denominator) || denominator < aa * bb * 1e-10)
                    throw new InvalidDataException("This object's motion cannot be resolved with the path gizmo.");
                // Solves the 2x2 normal equations by Cramer's rule, giving the nearest reachable
                // point in the plane of the two axes.
                values[independentAxes[0]] = ((target.Dot(first) * bb) - (target.Dot(second) * ab)) / denominator;
                values[independentAxes[1]] = ((target.Dot(second) * aa) - (target.Dot(first) * ab)) / denominator;
            }
            var partialPose = pose with { Translation = new(values[0], values[1], values[2]) };
            partialPose.Validate();
            return partialPose;
        }
        // Uses Cramer's rule with cross products: each component is the target dotted with the
        // cross of the other two axes, over x·(y×z). With unit axes and target (1,2,3), the result
        // is (1,2,3).
        IwVector3d yz = default, zx = default, xy = default;
        y.CrossProduct(z, out yz);
        z.CrossProduct(x, out zx);
        x.CrossProduct(y, out xy);
        var determinant = x.Dot(yz);
        var scale = x.Length() * y.Length() * z.Length();
        // Scaling by the axis lengths makes the test measure how close the axes are to coplanar,
        // not their size. A fixed axis without allowFixedAxes also ends here.
        if (!double.IsFinite(determinant) || scale <= 0 || Math.Abs(determinant) < scale * 1e-10)
            throw new InvalidDataException("This motion cannot be resolved with the path gizmo because its transform is singular. Use Animate Objects to edit the motion instead.");
        var fullPose = pose with
        {
            Translation = new(
                target.Dot(yz) / determinant,
                target.Dot(zx) / determinant,
                target.Dot(xy) / determinant)
        };
        fullPose.Validate();
        return fullPose;
    }
}
