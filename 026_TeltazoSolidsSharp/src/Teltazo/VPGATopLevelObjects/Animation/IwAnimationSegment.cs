/*
 * A graph node under a channel that links two keyframes by id and stores no timing of its own.
 * Start, End, easing and path type are read from and written to those keys. Each access looks the
 * keys up again among the channel's children. A missing key makes Start or End NaN, so Duration
 * and Progress become NaN as well. Progress turns an absolute time into an eased fraction through
 * the channel's timing helpers.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects.Animation;

[Serializable]
[PersistedContract("psiw.animation-segment", 1)]
public sealed class IwAnimationSegment : GraphNode
{
    public IwAnimationSegment() : this(null) { }
    public IwAnimationSegment(GraphNode? parent) : base(parent) => Name = "Segment";
    public Guid Id { get => UniqueGUID; set => UniqueGUID = value; }
    [field: PersistedField(1, "\"00000000-0000-0000-0000-000000000000\"")]
    public Guid StartKeyframeId { get; set; }
    [field: PersistedField(2, "\"00000000-0000-0000-0000-000000000000\"")]
    public Guid EndKeyframeId { get; set; }

    public IwAnimationChannel? Channel => Parent as IwAnimationChannel;
    public IwAnimationTrack? Track => Channel?.Track;
    public IwAnimationKeyframe? StartKeyframe =>
        Channel?.GetChildren().OfType<IwAnimationKeyframe>().FirstOrDefault(k => k.Id == StartKeyframeId);
    public IwAnimationKeyframe? EndKeyframe =>
        Channel?.GetChildren().OfType<IwAnimationKeyframe>().FirstOrDefault(k => k.Id == EndKeyframeId);
    public double Start => StartKeyframe?.Time ?? double.NaN;
    public double End => EndKeyframe?.Time ?? double.NaN;
    public double Duration => End - Start;
    /// <summary>
    /// The segment's ease-in is the start key's ease-out, and its ease-out is the end key's
    /// ease-in; setters write through to those keys and throw if the key is missing.
    /// </summary>
    public double EaseIn { get => RequireStart().EaseOut; set => RequireStart().EaseOut = value; }
    public double EaseOut { get => RequireEnd().EaseIn; set => RequireEnd().EaseIn = value; }
    public string PositionPath { get => RequireStart().PathToNext; set => RequireStart().PathToNext = value; }

    public double Progress(double time)
    {
        // Scalar channels use tangent progress; vector paths use eased progress.
        (double easeOut, double easeIn) = EffectiveEasing;
        // Time is normalized over Duration before easing: with Start 2 and End 6, time 3 gives
        // 0.25.
        return Channel!.IsScalar
            ? IwAnimationTiming.TangentProgress((time - Start) / Duration, easeOut, easeIn)
            : IwAnimationTiming.Progress((time - Start) / Duration, easeOut, easeIn);
    }

    public (double EaseOut, double EaseIn) EffectiveEasing
    {
        get
        {
            IReadOnlyList<IwAnimationKeyframe>? keys = Channel?.Keyframes
                ?? throw new InvalidDataException("Missing segment channel.");
            // The span index, -1 if the start id is not found, is passed to Easing together with
            // the whole ordered key list.
            int span = Array.FindIndex(keys.ToArray(), key => key.Id == StartKeyframeId);
            return IwAnimationTiming.Easing(keys, span);
        }
    }

    private IwAnimationKeyframe RequireStart() =>
        StartKeyframe ?? throw new InvalidDataException("Missing segment start keyframe.");
    private IwAnimationKeyframe RequireEnd() =>
        EndKeyframe ?? throw new InvalidDataException("Missing segment end keyframe.");
}
