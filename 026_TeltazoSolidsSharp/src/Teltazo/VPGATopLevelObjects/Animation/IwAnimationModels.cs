/*
 * Models the keyframe animation graph: channels own keyframes and the segments that join adjacent
 * keyframes, and keyframes own optional spatial path handles. The channel's add and remove methods
 * check a keyframe, attach or dispose it, then call RebuildSegments so that each pair of
 * time-adjacent keyframes keeps one segment. Scalar channels are sampled by EvaluateScalar, which
 * blends the two keyframe values around a mapped playback time. The internal Validate methods
 * re-check loaded data against the same rules as the mutators. The object-name and mirrored-return
 * nodes are small persisted holders that the track or rig reads back.
 */
namespace Teltazo.VPGATopLevelObjects.Animation;


using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

/// <summary>A sparse user-defined object, camera, or camera-parameter channel.</summary>
[Serializable]
[PersistedContract("psiw.animation-channel", 1)]
public sealed class IwAnimationChannel : GraphNode
{
    public IwAnimationChannel() : this(null) { }

    public IwAnimationChannel(GraphNode? parent) : this(parent, IwAnimationChannelKind.Transform) { }

    [field: PersistedField(2, "true")]
    public bool Enabled { get; set; } = true;

    public IwAnimationChannel(GraphNode? parent, IwAnimationChannelKind kind) : base(parent)
    {
        Kind = kind;
        Name = kind switch
        {
            IwAnimationChannelKind.Transform => "Position and rotation",
            IwAnimationChannelKind.CameraView => "Camera view",
            IwAnimationChannelKind.FocalLength => "Focal length",
            IwAnimationChannelKind.FocusDistance => "Focus distance",
            _ => kind.ToString(),
        };
        IsCollapsedInTree = true;
    }

    public Guid Id { get => UniqueGUID; set => UniqueGUID = value; }
    [field: PersistedField(1, "0")] public IwAnimationChannelKind Kind { get; private set; }
    public IwAnimationTrack? Track => Parent as IwAnimationTrack;
    public bool IsScalar => Kind is (IwAnimationChannelKind.FocalLength or IwAnimationChannelKind.FocusDistance or IwAnimationChannelKind.FieldOfView or IwAnimationChannelKind.Transparency or IwAnimationChannelKind.Opacity);
    public IReadOnlyList<IwAnimationKeyframe> Keyframes => GetChildren().OfType<IwAnimationKeyframe>().OrderBy(k => k.Time).ToArray();
    public IReadOnlyList<IwAnimationSegment> Segments => GetChildren().OfType<IwAnimationSegment>().OrderBy(s => s.Start).ToArray();

    public void AddKeyframe(IwAnimationKeyframe key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Rejects a keyframe whose time lies past one day (86400 seconds), before type and spacing
        // checks run.
        key.Validate(24 * 60 * 60);
        ValidateKeyType(key);
        // A keyframe counts as a duplicate if it shares an Id or sits less than one frame from an
        // existing key. The frame rate comes from the owning sequence, or 30 when there is none.
        // At 30 fps, keys at 1.00 s and 1.02 s clash. The 1e-9 slack lets keys exactly one frame
        // apart pass.
        bool duplicate = Keyframes.Any(k => k.Id == key.Id || Math.Abs(k.Time - key.Time) < 1.0 / ((Track?.Parent as IwAnimationSequence)?.FramesPerSecond ?? 30) - 1e-9);
        if (key.Parent is not null || key.IsDisposed || duplicate) throw new InvalidDataException("This keyframe cannot be added to the channel.");
        AddChild(key);
        if (key is IwObjectTransformKeyframe endpoint)
        {
            var keys = Keyframes;
            // Keyframes is re-sorted after AddChild. Every automatic-endpoint transform key except
            // the latest in time is made explicit, so at most the final key keeps that marker, as
            // Validate requires.
            foreach (var previous in keys.OfType<IwObjectTransformKeyframe>().Where(k => !ReferenceEquals(k, keys[^1]) && k.IsAutomaticEndpoint)) previous.MakeExplicit();
            endpoint.UpdateAutomaticEndpoint();
        }
        RebuildSegments();
    }

    public void RemoveKeyframe(IwAnimationKeyframe key)
    {
        // Keys not owned by this channel, including null, are ignored silently.
        if (!ReferenceEquals(key?.Parent, this)) return;
        // An object track's transform channel must keep at least two keyframes, so removing from a
        // channel of two or fewer throws.
        if (Kind == IwAnimationChannelKind.Transform && Track?.Kind == IwAnimationTrackKind.Objects && Keyframes.Count <= 2) throw new InvalidDataException("An object transform channel needs at least two keyframes.");
        key!.Dispose();
        RebuildSegments();
    }

    /// <summary>
    /// Keeps exactly one segment per pair of time-adjacent keyframes, matched by start and end
    /// keyframe Id.
    /// </summary>
    public void RebuildSegments()
    {
        var keys = Keyframes;
        // This list is taken before any new segment is made, so new segments are never among the
        // leftovers disposed below.
        var existing = GetChildren().OfType<IwAnimationSegment>().ToList();
        for (int i = 1; i < keys.Count; i++)
        {
            // A matching segment is kept and crossed off. For keys A, B, C with B removed, the new
            // pair A–C gets a fresh segment, and the old A–B and B–C segments become leftovers. A
            // second segment for the same pair is also left over.
            var found = existing.FirstOrDefault(s => s.StartKeyframeId == keys[i - 1].Id && s.EndKeyframeId == keys[i].Id);
            if (found is not null) existing.Remove(found);
            else _ = new IwAnimationSegment(this) { StartKeyframeId = keys[i - 1].Id, EndKeyframeId = keys[i].Id };
        }
        foreach (var leftover in existing) leftover.Dispose();
    }

    public double? EvaluateScalar(double time)
    {
        // Returns null for a disabled channel or track, a non-scalar channel, or a NaN or infinite
        // time.
        if (!Enabled || Track?.Enabled == false || !IsScalar || !double.IsFinite(time)) return null;
        var keys = Keyframes.Cast<IwAnimationScalarKeyframe>().ToArray();
        if (keys.Length == 0) return null;
        // Time is mapped through the track before clamping, so the end checks below compare
        // keyframe times with the mapped time.
        time = Track?.MapPlaybackTime(time, true) ?? time;
        // Before the first key or after the last, the nearest key's value is held.
        if (time <= keys[0].Time) return keys[0].Value;
        if (time >= keys[^1].Time) return keys[^1].Value;

        int index = 0;
        while (keys[index + 1].Time <= time) index++;
        var segment = keys[index].OutgoingSegment ?? throw new InvalidDataException("Missing scalar animation segment.");
        double local = (time - segment.Start) / segment.Duration;
        // Constant keeps the start value, Linear uses the raw fraction, and any other path
        // delegates easing to segment.Progress. With a Linear segment starting at 0 s, lasting 2
        // s, between values 10 and 20, time 0.5 gives local 0.25 and a result of 12.5.
        double eased = segment.PositionPath switch
        {
            "Constant" => 0,
            "Linear" => local,
            _ => segment.Progress(time),
        };
        return keys[index].Value * (1 - eased) + keys[index + 1].Value * eased;
    }

    /// <summary>
    /// Transform channels take object transform keys, camera view channels take camera keys, and
    /// scalar kinds take scalar keys. Any other kind accepts only the exact base keyframe type, not
    /// a subclass.
    /// </summary>
    private void ValidateKeyType(IwAnimationKeyframe key)
    {
        bool valid = Kind switch
        {
            IwAnimationChannelKind.Transform => key is IwObjectTransformKeyframe,
            IwAnimationChannelKind.CameraView => key is IwCameraKeyframe,
            _ when IsScalar => key is IwAnimationScalarKeyframe,
            _ => key.GetType() == typeof(IwAnimationKeyframe),
        };
        if (!valid) throw new InvalidDataException("The keyframe value type does not match its animation channel.");
        if (key is IwObjectTransformKeyframe objectKey) objectKey.Pose.Validate();
        // Transparency and Opacity values must lie in [0, 1] inclusive. Other scalar kinds must be
        // strictly positive, so a focal length of 0 fails while an opacity of 0 passes.
        if (key is IwAnimationScalarKeyframe scalar
            && (!double.IsFinite(scalar.Value)
                || (Kind is IwAnimationChannelKind.Transparency or IwAnimationChannelKind.Opacity ? scalar.Value < 0 || scalar.Value > 1 : scalar.Value <= 0)))
            throw new InvalidDataException("Invalid animation channel value.");
    }

    /// <summary>
    /// Re-checks a whole loaded channel against length, the sequence duration, and fps, the minimum
    /// key spacing.
    /// </summary>
    internal void Validate(double length, int fps)
    {
        if (!Enum.IsDefined(Kind) || string.IsNullOrWhiteSpace(Name) || Name.Length > 500) throw new InvalidDataException("Invalid animation channel settings.");
        var keys = Keyframes;
        // Caps a channel at 10000 keyframes and allows only keyframe and segment children.
        if (keys.Count > 10000 || GetChildren().Any(n => n is not IwAnimationKeyframe and not IwAnimationSegment)) throw new InvalidDataException("Invalid animation channel children.");
        for (int i = 0; i < keys.Count; i++)
        {
            keys[i].Validate(length);
            ValidateKeyType(keys[i]);
            var endpoints = keys[i].GetChildren().OfType<IwObjectTransformAutomaticEndpoint>().ToArray();
            // An automatic-endpoint marker may appear at most once per key, must have no children,
            // and may sit only on the last key, which must be an object transform keyframe.
            if (endpoints.Length > 1 || endpoints.Any(marker => marker.GetChildren().Size != 0) || endpoints.Length == 1 && (keys[i] is not IwObjectTransformKeyframe || i != keys.Count - 1)) throw new InvalidDataException("Only the final object transform keyframe can be an automatic endpoint.");
            if (i > 0 && keys[i].Time - keys[i - 1].Time < 1.0 / fps - 1e-9) throw new InvalidDataException("Channel keyframes must be separated by at least one frame.");
        }
        var segments = Segments;
        // An empty channel needs zero segments, and n keys need exactly n − 1.
        if (segments.Count != Math.Max(0, keys.Count - 1)) throw new InvalidDataException("Missing animation segments.");
        for (int i = 0; i < segments.Count; i++)
            if (!ReferenceEquals(segments[i].StartKeyframe, keys[i]) || !ReferenceEquals(segments[i].EndKeyframe, keys[i + 1])) throw new InvalidDataException("A segment must connect adjacent keyframes in its own channel.");
    }
}

/// <summary>A keyframe owned by a single animation channel.</summary>
[Serializable]
[PersistedContract("psiw.animation-keyframe", 1)]
public class IwAnimationKeyframe : GraphNode
{
    public IwAnimationKeyframe() : this(null) { }

    /// <summary>
    /// Ease percentages default to 20. Validate keeps them within 0–100.
    /// </summary>
    [field: PersistedField(2, "20")] public virtual double EaseIn { get; set; } = 20;
    [field: PersistedField(3, "20")] public virtual double EaseOut { get; set; } = 20;
    [field: PersistedField(4, "\"Linear\"")] public string PathToNext { get; set; } = "Linear";

    public IwAnimationKeyframe(GraphNode? parent) : base(parent) { Name = "Keyframe"; }

    public Guid Id { get => UniqueGUID; set => UniqueGUID = value; }
    [field: PersistedField(1, "0")] public double Time { get; set; }
    public IwAnimationChannel? Channel => Parent as IwAnimationChannel;
    public IwAnimationTrack? Track => Channel?.Track;
    public IwAnimationSequence? Sequence => Track?.Parent as IwAnimationSequence;
    /// <summary>
    /// The incoming and outgoing segments are found by Id among the channel's children, and are
    /// null when the key has no channel.
    /// </summary>
    public IwAnimationSegment? IncomingSegment => Channel?.GetChildren().OfType<IwAnimationSegment>().FirstOrDefault(s => s.EndKeyframeId == Id);
    public IwAnimationSegment? OutgoingSegment => Channel?.GetChildren().OfType<IwAnimationSegment>().FirstOrDefault(s => s.StartKeyframeId == Id);

    internal void Validate(double length)
    {
        // Time must lie within the sequence length. PathToNext must be one of the four
        // interpolation names that EvaluateScalar and segments recognise.
        if (Id == Guid.Empty || !double.IsFinite(Time) || Time < 0 || Time > length || !double.IsFinite(EaseIn) || EaseIn < 0 || EaseIn > 100 || !double.IsFinite(EaseOut) || EaseOut < 0 || EaseOut > 100 || PathToNext is not ("Linear" or "3D spline" or "Tangent" or "Constant")) throw new InvalidDataException("Invalid animation keyframe timing or interpolation settings.");
        var handles = GetChildren().OfType<IwAnimationPathHandles>().ToArray();
        // Allows at most one handle node per path point, which the SingleOrDefault in
        // IwAnimationPathHandles.Find depends on.
        if (handles.GroupBy(h => h.Point).Any(g => g.Count() > 1)) throw new InvalidDataException("A keyframe has duplicate path handles.");
        foreach (var handle in handles) handle.Validate();
    }
}

/// <summary>The time that the object needs to return from its final keyframe to the opening pose.</summary>
[Serializable]
[PersistedContract("psiw.animation-mirror-return-timing", 1)]
public sealed class IwAnimationMirrorReturnTiming : GraphNode
{
    public IwAnimationMirrorReturnTiming() : this(null) { }

    public IwAnimationMirrorReturnTiming(GraphNode? parent) : base(parent)
    {
        Name = "Mirrored return duration";
        IsCollapsedInTree = true;
    }

    [PersistedField(1, "0")] private double duration;
    public double Duration { get => duration; set => duration = value; }

    internal void Validate()
    {
        // The duration must be positive and at most one day, and the node may have no children.
        if (GetChildren().Size != 0 || !double.IsFinite(duration) || duration <= 0 || duration > 24 * 60 * 60) throw new InvalidDataException("Invalid mirrored return duration.");
    }
}

/// <summary>The last known track names for objects in this rig.</summary>
[Serializable]
[PersistedContract("psiw.animation-object-names", 1)]
public sealed class IwAnimationObjectNames : GraphNode
{
    public IwAnimationObjectNames() : this(null) { }

    public IwAnimationObjectNames(GraphNode? parent) : base(parent)
    {
        Name = "Track object names";
        IsCollapsedInTree = true;
    }

    /// <summary>
    /// Ids and names are parallel arrays. Index i of each forms one entry.
    /// </summary>
    [PersistedField(1, "[]")] private IwTArray<Guid> ids = new();
    [PersistedField(2, "[]")] private IwTArray<string> names = new();

    internal Dictionary<Guid, string> Read()
    {
        // Null arrays are read as empty. Arrays of different lengths are rejected.
        int count = ids?.Count ?? 0;
        if (count != (names?.Count ?? 0)) throw new InvalidDataException("Invalid saved track object names.");
        Dictionary<Guid, string> values = [];
        for (int i = 0; i < count; i++)
            if (ids![i] == Guid.Empty || names![i] is null || !values.TryAdd(ids[i], names[i])) throw new InvalidDataException("Invalid saved track object name.");
        return values;
    }

    internal void Write(IEnumerable<KeyValuePair<Guid, string>> values)
    {
        // Both arrays are replaced rather than appended to. Duplicate keys are not filtered here,
        // so Read rejects them later.
        ids = new();
        names = new();
        foreach (var value in values)
        {
            ids.Add(value.Key);
            names.Add(value.Value);
        }
    }
}

/// <summary>User-dragged spatial tangents around a parent spatial keyframe.</summary>
[Serializable]
[PersistedContract("psiw.animation-path-handles", 1)]
public sealed class IwAnimationPathHandles : GraphNode
{
    public IwAnimationPathHandles() : this(null) { }

    public IwAnimationPathHandles(GraphNode? parent) : base(parent)
    {
        Name = "Path handles";
        IsCollapsedInTree = true;
    }

    /// <summary>
    /// HasIncoming and HasOutgoing record which stored offset is meaningful. An unset side keeps
    /// its last vector, but Offset reports null for it.
    /// </summary>
    [field: PersistedField(3, "0")] public IwAnimationPathPoint Point { get; set; }
    [field: PersistedField(4, "false")] public bool HasIncoming { get; set; }
    [field: PersistedField(5, "false")] public bool HasOutgoing { get; set; }

    [PersistedField(1, "[0,0,0]")] private IwVector3d incoming;
    [PersistedField(2, "[0,0,0]")] private IwVector3d outgoing;

    /// <summary>
    /// Offsets are stored as IwVector3d and exposed as IwCameraVector. Each setter checks the value
    /// before storing it.
    /// </summary>
    public IwCameraVector Incoming { get => IwCameraVector.From(incoming); set { Check(value); incoming = value.ToVector(); } }
    public IwCameraVector Outgoing { get => IwCameraVector.From(outgoing); set { Check(value); outgoing = value.ToVector(); } }

    private static void Check(IwCameraVector value)
    {
        if (!value.Valid()) throw new InvalidDataException("Path handles must have finite coordinates.");
    }

    internal void Validate()
    {
        // Handles may belong only to object transform or camera keyframes, and the CameraTarget
        // point only to camera keyframes.
        if (!Enum.IsDefined(Point) || Parent is not IwObjectTransformKeyframe and not IwCameraKeyframe || Point == IwAnimationPathPoint.CameraTarget && Parent is not IwCameraKeyframe || GetChildren().Size != 0) throw new InvalidDataException("Invalid path handle owner or point type.");
        Check(Incoming);
        Check(Outgoing);
    }

    public static IwAnimationPathHandles? Find(IwAnimationKeyframe? key, IwAnimationPathPoint point) =>
        key?.GetChildren().OfType<IwAnimationPathHandles>().SingleOrDefault(h => h.Point == point);

    public static IwCameraVector? Offset(IwAnimationKeyframe key, IwAnimationPathPoint point, bool outgoing)
    {
        var handles = Find(key, point);
        // Returns the requested side only when its flag is set, and null otherwise, including when
        // the key has no handles for that point.
        return outgoing ? handles?.HasOutgoing == true ? handles.Outgoing : null : handles?.HasIncoming == true ? handles.Incoming : null;
    }

    /// <summary>
    /// A null offset clears one side, and a non-null offset creates or updates the handle node for
    /// that point.
    /// </summary>
    public static void Set(IwAnimationKeyframe key, IwAnimationPathPoint point, bool outgoing, IwCameraVector? offset)
    {
        if (key is not IwObjectTransformKeyframe and not IwCameraKeyframe || point == IwAnimationPathPoint.CameraTarget && key is not IwCameraKeyframe || !Enum.IsDefined(point)) throw new InvalidDataException("Choose a spatial keyframe.");
        var existing = Find(key, point);
        if (offset is null)
        {
            if (existing is null) return;
            if (outgoing) existing.HasOutgoing = false; else existing.HasIncoming = false;
            // The handle node is disposed once neither side remains set.
            if (!existing.HasIncoming && !existing.HasOutgoing) existing.Dispose();
            return;
        }

        Check(offset.Value);
        // A new node is created with the key as parent, so it becomes one of the key's children.
        existing ??= new IwAnimationPathHandles(key) { Point = point };
        if (outgoing) { existing.Outgoing = offset.Value; existing.HasOutgoing = true; }
        else { existing.Incoming = offset.Value; existing.HasIncoming = true; }
    }
}
