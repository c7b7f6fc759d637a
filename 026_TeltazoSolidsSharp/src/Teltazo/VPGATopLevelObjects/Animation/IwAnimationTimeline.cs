/*
 * Models an animation sequence node in a scene graph: it stores frame rate, length and version,
 * and rebuilds its tracks, camera keyframes, saved camera views and camera up-lock from its child
 * nodes on every access. Validate checks the structure in stages: child kinds and setting ranges,
 * saved views and camera key references, unique identities across the whole subtree, per-track
 * keys, and relative-track chains. IwAnimationTiming turns ease-in and ease-out percentages into
 * fractions of a span and maps normalized time to eased progress. It drops the easing at a key
 * wherever HasSmoothJoin reports a join there.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects.Animation;

[Serializable]
[PersistedContract("psiw.animation-sequence", 1)]
public sealed class IwAnimationSequence : GraphNode
{
  /// <summary>
  /// Validate rejects any Length above this value.
  /// </summary>
  public const double MaximumTime = 86400.0;

  /// <summary>
  /// Validate rejects any Version other than this one.
  /// </summary>
  public const int CurrentVersion = 6;

  [field: PersistedField(1, "6")]
  public int Version { get; set; } = CurrentVersion;

  [field: PersistedField(2, "\"00000000-0000-0000-0000-000000000000\"")]
  public Guid DocumentId { get; set; }

  [field: PersistedField(3, "30")]
  public int FramesPerSecond { get; set; } = 30;

  [field: PersistedField(4, "12")]
  public double Length { get; set; } = 12.0;

  public IwAnimationSequence() : this(null)
  {
  }

  public IwAnimationSequence(GraphNode parent) : base(parent)
  {
    Name = "Animation";
  }

  /// <summary>
  /// Each access builds a new array from the current children, so arrays obtained earlier do not
  /// show children added later.
  /// </summary>
  public IReadOnlyList<IwAnimationTrack> Tracks => GetChildren().OfType<IwAnimationTrack>().ToArray();

  public IReadOnlyList<IwAnimationTrack> ObjectTracks =>
    Tracks.Where(t => t.Kind == IwAnimationTrackKind.Objects).ToArray();

  public IwAnimationTrack? CameraTrack => Tracks.FirstOrDefault(t => t.Kind == IwAnimationTrackKind.Camera);

  /// <summary>
  /// Validate rejects more than one camera track, so this reuses an existing one and only otherwise
  /// constructs one with this sequence as parent.
  /// </summary>
  public IwAnimationTrack GetOrCreateCameraTrack()
    => CameraTrack ?? new IwAnimationTrack(this, IwAnimationTrackKind.Camera);

  /// <summary>
  /// Empty when there is no camera track; the Cast throws if that track holds a keyframe that is
  /// not an IwCameraKeyframe.
  /// </summary>
  public IReadOnlyList<IwCameraKeyframe> CameraKeys => CameraTrack?.Keyframes.Cast<IwCameraKeyframe>().ToArray()
    ?? Array.Empty<IwCameraKeyframe>();

  public IReadOnlyList<IwCameraComposition> CameraCompositions => GetChildren().OfType<IwCameraComposition>()
    .ToArray();

  public IwCameraUpConstraint? CameraUpLock => GetChildren().OfType<IwCameraUpConstraint>().FirstOrDefault();

  public IwCameraPose ApplyCameraUp(IwCameraPose pose)
  {
    // A null pose is returned unchanged, and so is any pose when no up constraint child exists.
    if (pose is null || CameraUpLock is not { } lockPose) return pose;
    return pose.WithUpVector(lockPose.Direction, true);
  }

  public void MarkModified()
  {
    // The context flag is set only outside a DB operation and only when the grandparent is the
    // context; the container notification is raised in every case.
    if (!GlobalCore.InsideDBOperation && Parent?.Parent is IwCoreContext context)
      context.IsContextModified = true;
    NotifyContainerChange();
  }

  public void Validate()
  {
    var s = this;
    // For example, FramesPerSecond 0 or 241 fails, and so does a Length that is NaN, 0, or greater
    // than MaximumTime.
    if (GetChildren().Any(n => n is not IwAnimationTrack and not IwCameraComposition and not IwCameraUpConstraint) ||
      s.Version != CurrentVersion || s.Tracks.Count > 10000 ||
      Tracks.Count(t => t.Kind == IwAnimationTrackKind.Camera) > 1 ||
      s.FramesPerSecond is < 1 or > 240 || !double.IsFinite(s.Length) || s.Length <= 0.0 ||
      s.Length > MaximumTime)
      throw new InvalidDataException("Invalid animation sequence settings.");
    if (GetChildren().OfType<IwCameraUpConstraint>().Count() > 1)
      throw new InvalidDataException("An animation can have only one camera up lock.");
    CameraUpLock?.Validate();
    var compositions = s.CameraCompositions;
    if (compositions.Count > 1000)
      throw new InvalidDataException("Too many saved camera views.");
    // Names are compared case-insensitively after trimming, so "Top" and " top " count as
    // duplicates.
    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var composition in compositions)
    {
      var links = composition.GetChildren().OfType<IwSceneCameraReference>().ToArray();
      // A saved view may carry at most one scene-camera link, and that link needs non-empty
      // document and camera ids.
      if (links.Length > 1 || links.Any(link =>
        link.DocumentId == Guid.Empty || link.CameraId == Guid.Empty))
        throw new InvalidDataException("Invalid scene-camera reference on a saved animation view.");
      if (string.IsNullOrWhiteSpace(composition.Name) || composition.Name.Length > 500 ||
        !names.Add(composition.Name.Trim()) || composition.Keys.Count == 0 ||
        composition.Keys.Any(k => k.GetChildren().Any(n => n is not IwAnimationPathHandles)))
        throw new InvalidDataException("Invalid saved camera view.");
      IwCameraAnimation.ValidateKeys(composition.Keys, s.Length, s.FramesPerSecond);
    }
    foreach (var key in s.CameraKeys)
    {
      var references = key.GetChildren().OfType<IwCameraCompositionReference>().ToArray();
      // A camera key may point to at most one saved view, and that view must be among this
      // sequence's compositions.
      if (references.Length is > 1 ||
        references.Any(link => !compositions.Any(c => c.UniqueGUID == link.CompositionId)))
        throw new InvalidDataException("A camera keyframe references a missing saved view.");
    }
    IwCameraAnimation.ValidateKeys(s.CameraKeys, s.Length, s.FramesPerSecond);
    // Flatten walks the entire subtree, including keys and handles; every id there must be
    // non-empty, distinct, and different from the sequence's own id.
    var structural = new HashSet<Guid>();
    foreach (var child in Flatten(this))
      if (child.UniqueGUID == UniqueGUID || child.UniqueGUID == Guid.Empty ||
        !structural.Add(child.UniqueGUID))
        throw new InvalidDataException("Animation child nodes must have unique identities.");
    foreach (var kind in s.Tracks)
      kind.Validate(s.Length, s.FramesPerSecond);
    var ids = new Dictionary<Guid, IwAnimationTrack>();
    foreach (var track in s.ObjectTracks)
    {
      if (!ids.TryAdd(track.Id, track))
        throw new InvalidDataException("Duplicate animation track.");
      // Repeated object ids are silently removed here, so Validate also changes track state.
      track.ObjectIds = track.ObjectIds.Distinct().ToList();
    }
    foreach (var track in s.ObjectTracks)
    {
      // The seen set starts with the track itself, so a chain that loops back is caught. For A
      // relative to B and B relative to A: seen holds A, B is added, then adding A fails. A chain
      // that names an unknown track also fails.
      var seen = new HashSet<Guid> { track.Id };
      var parent = track.RelativeTo;
      while (parent is not null)
      {
        if (!seen.Add(parent.Value) || !ids.TryGetValue(parent.Value, out var target))
          throw new InvalidDataException("Invalid relative-track dependency.");
        parent = target.RelativeTo;
      }
    }
  }

  internal static IEnumerable<GraphNode> Flatten(GraphNode node)
  {
    // Pre-order depth-first: each child comes before its descendants.
    return node.GetChildren().SelectMany(c => new GraphNode[] { c }.Concat(Flatten(c)));
  }
}

public static class IwAnimationTiming
{
  public static (double Departure, double Arrival) Easing<T>(IReadOnlyList<T> keys, int span)
    where T : IwAnimationKeyframe
  {
    // Span i runs from key i to key i+1, so a valid span needs at least two keys.
    if (span < 0 || span + 1 >= keys.Count) throw new ArgumentOutOfRangeException(nameof(span));
    if (keys[span] is IwCameraKeyframe from && keys[span + 1] is IwCameraKeyframe to)
      return (from.DepartureEasing(span == 0), to.ArrivalEasing(span + 1 == keys.Count - 1));
    var departure = Smooth(keys, span, span) ? 0.0 : keys[span].EaseOut;
    var arrival = Smooth(keys, span, span + 1) ? 0.0 : keys[span + 1].EaseIn;
    return (departure, arrival);
  }

  public static (double EaseIn, double EaseOut) DurationFractions(double easeIn, double easeOut)
  {
    // For example, easeIn 80 and easeOut 60 give 0.8 + 0.6 = 1.4, which scales to about 0.571 and
    // 0.429. Sums of 1 or less pass unchanged.
    var i = Math.Clamp(easeIn, 0, 100) / 100.0;
    var o = Math.Clamp(easeOut, 0, 100) / 100.0;
    var extent = Math.Max(1, i + o);
    return (i / extent, o / extent);
  }

  public static double Progress(double t, double easeIn, double easeOut)
  {
    t = Math.Clamp(t, 0, 1);
    var ease = DurationFractions(easeIn, easeOut);
    var i = ease.EaseIn;
    var o = ease.EaseOut;
    // The speed makes the area under the trapezoidal velocity equal 1. With i = o = 0.2, speed is
    // 1.25, so t = 0.2 gives 0.125 and t = 0.5 gives 0.5.
    var speed = 1 / (1 - (i + o) / 2);
    if (i > 0 && t < i) return speed * t * t / (2 * i);
    if (o > 0 && t > 1 - o) return 1 - speed * (1 - t) * (1 - t) / (2 * o);
    return speed * (t - i / 2);
  }

  public static double TangentProgress(double t, double easeIn, double easeOut)
  {
    t = Math.Clamp(t, 0, 1);
    // This is a cubic Hermite curve from 0 to 1 with tangents entry and exit; an ease of 100 makes
    // that tangent zero. At t = 0.5 with no easing, the terms are 0.125 + 0.5 − 0.125 = 0.5.
    var entry = 1.0 - easeIn / 100.0;
    var exit = 1.0 - easeOut / 100.0;
    return (t * t * t - 2 * t * t + t) * entry + (-2 * t * t * t + 3 * t * t) +
      (t * t * t - t * t) * exit;
  }

  /// <summary>
  /// The case is chosen from the type of keys[span], and the cast goes through object because T is
  /// generic. Camera joins compare eye positions evaluated at the key's own time.
  /// </summary>
  private static bool Smooth<T>(IReadOnlyList<T> keys, int span, int at)
    where T : IwAnimationKeyframe => keys[span] switch
    {
      IwObjectTransformKeyframe =>
        IwAnimationPathInterpolation.HasSmoothJoin(keys, at,
          key => ((IwObjectTransformKeyframe)(object)key).Pose.Translation),
      IwCameraKeyframe =>
        IwAnimationPathInterpolation.HasSmoothJoin(keys, at,
          key => ((IwCameraKeyframe)(object)key).EvaluateView(keys[at].Time).Eye),
      _ => false
    };
}
