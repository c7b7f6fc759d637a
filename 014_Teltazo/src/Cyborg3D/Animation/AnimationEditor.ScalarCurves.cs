/*
 * Edits the scalar curves (transparency, opacity, focal length, focus distance, aperture) and
 * inserts keyframes into object and camera tracks at the playhead. Every write works on the shared
 * Sequence through Change, ChangeTiming or Notify, and most methods first check that the channel
 * or track belongs to that Sequence. Camera-track edits call EnableCameraFollowingForOperation
 * before writing. Track-key insertion maps the playback-time playhead back to authored time,
 * samples the pose at that time clamped to the track's key range, and writes a key there. Several
 * writes then grow Sequence.Length to the track's PlaybackEnd.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation
{
  public sealed partial class AnimationEditor
  {
    /// <summary>
    /// The query runs again on every read and returns a new array. It orders scalar channels by
    /// track kind, then track name, then channel kind.
    /// </summary>
    internal IReadOnlyList<IwAnimationChannel> ScalarChannels => Sequence.Tracks.SelectMany(track => track.Channels)
            .Where(channel => channel.IsScalar)
            .OrderBy(channel => channel.Track?.Kind)
            .ThenBy(channel => channel.Track?.Name)
            .ThenBy(channel => channel.Kind)
            .ToArray();

    internal IwAnimationChannel CreateScalarCurve(IwAnimationTrack? track, IwAnimationChannelKind kind)
    {
      if (!IsScalarKind(kind))
        throw new ArgumentOutOfRangeException(nameof(kind));
      if (track is not null && track.Parent != Sequence)
        throw new InvalidOperationException("The property track is not in this animation.");
      // Without a track, only the focal length, focus distance and aperture kinds are accepted,
      // because they go onto the camera track. Transparency and opacity need an object track.
      if (track is null && kind is not (IwAnimationChannelKind.FocalLength or IwAnimationChannelKind.FocusDistance or IwAnimationChannelKind.Aperture))
        throw new InvalidOperationException("Select an object motion before creating its opacity curve.");

      if (track is null || track.Kind == IwAnimationTrackKind.Camera)
        EnableCameraFollowingForOperation();
      IwAnimationChannel? result = null;
      Change(() =>
      {
        // With no track given, the existing camera track is used, or a new camera track is
        // constructed.
        track ??= Sequence.CameraTrack ?? new(Sequence, IwAnimationTrackKind.Camera);
        // If the track already has a channel of this kind, it is returned unchanged, so repeated
        // calls add no second key.
        result = track.Channels.FirstOrDefault(channel => channel.Kind == kind);
        if (result is not null)
          return;
        // If the new key would not fit the playback limit, only a status is set, and the caller
        // receives null.
        if (!FitsTrackPlayback(track, null, SnapTime(Time)))
        {
          SetStatus("That keyframe would put the mirrored return beyond the 24-hour animation limit.");
          return;
        }
        result = track.GetOrCreateChannel(kind);
        // The new channel is seeded with one key at the snapped playhead and the kind's default
        // value. For example, FocalLength starts at 50.
        result.AddKeyframe(new IwAnimationScalarKeyframe { Time = SnapTime(Time), Value = DefaultScalarValue(kind) });
        Sequence.Length = Math.Max(Sequence.Length, track.PlaybackEnd);
      });
      return result!;
    }

    internal IwAnimationScalarKeyframe? AddScalarKey(IwAnimationChannel? channel) => AddScalarKeyAnimationCmd.Execute(this, channel);

    internal bool DeleteScalarKey(IwAnimationScalarKeyframe? key) => DeleteKeyframeAnimationCmd.Execute(this, key);

    internal void MoveScalarKey(IwAnimationScalarKeyframe? key, double time, double value)
    {
      // Unowned channels, a null key and non-finite time or value are ignored silently.
      if (!OwnsScalarChannel(key?.Channel) || !double.IsFinite(time) || !double.IsFinite(value))
        return;
      var keys = key!.Channel!.Keyframes.OfType<IwAnimationScalarKeyframe>().ToArray();
      var index = Array.IndexOf(keys, key);
      if (index < 0)
        return;
      var frame = 1.0 / Sequence!.FramesPerSecond;
      // Each key stays between its neighbours with at least one frame of gap. At 24 fps with
      // neighbours at 1.0 and 2.0, the allowed range is about 1.0417 to 1.9583.
      var minimum = index == 0 ? 0 : keys[index - 1].Time + frame;
      var maximum = index == keys.Length - 1 ? MaximumTime : keys[index + 1].Time - frame;
      // Math.Max keeps the clamp range from inverting, which Math.Clamp would reject, when the
      // neighbours are less than two frames apart. In that case the key pins to the minimum.
      var newTime = Math.Clamp(SnapTime(time), minimum, Math.Max(minimum, maximum));
      if (!FitsTrackPlayback(key.Track, key, newTime))
      {
        SetStatus("That keyframe would put the mirrored return beyond the 24-hour animation limit.");
        return;
      }
      if (key.Track!.Kind == IwAnimationTrackKind.Camera)
        EnableCameraFollowingForOperation();
      key.Time = newTime;
      key.Value = ClampScalarValue(key.Channel!.Kind, value);
      // The length only grows and never shrinks when a key moves earlier.
      Sequence!.Length = Math.Max(Sequence.Length, key.Track!.PlaybackEnd);
      Notify();
    }

    internal void SetScalarTangent(IwAnimationScalarKeyframe? key, bool outgoing, double ease)
    {
      // Requests for a side that has no segment are ignored. Ease is stored clamped to the range 0
      // to 100.
      if (!OwnsScalarChannel(key?.Channel) || !double.IsFinite(ease) || (outgoing ? key!.OutgoingSegment : key!.IncomingSegment) is null)
        return;
      if (key.Track!.Kind == IwAnimationTrackKind.Camera)
        EnableCameraFollowingForOperation();
      if (outgoing)
        key.EaseOut = Math.Clamp(ease, 0, 100);
      else
        key.EaseIn = Math.Clamp(ease, 0, 100);
      Notify();
    }

    internal void SetScalarInterpolation(IwAnimationScalarKeyframe? key, string path)
    {
      // Only these three path names are accepted. The key needs an outgoing segment, because the
      // path describes the motion to the next key.
      if (!AnimationEditCommand.CanEdit(this) || !OwnsScalarChannel(key?.Channel) || key!.OutgoingSegment is null || path is not ("Linear" or "3D spline" or "Constant"))
        return;
      if (key.Track!.Kind == IwAnimationTrackKind.Camera)
        EnableCameraFollowingForOperation();
      ChangeTiming(key.Track, () => key.PathToNext = path);
    }

    /// <summary>
    /// Kinds without a label fall back to the enum name, so Opacity shows as "Opacity".
    /// </summary>
    internal static string ScalarChannelName(IwAnimationChannelKind kind) => kind switch
    {
      IwAnimationChannelKind.Transparency => "Transparency",
      IwAnimationChannelKind.FocalLength => "Focal Length",
      IwAnimationChannelKind.FocusDistance => "Focus Distance",
      IwAnimationChannelKind.Aperture => "Aperture",
      _ => kind.ToString()
    };

    /// <summary>
    /// Returns false for a null channel, a non-scalar channel, or a track whose parent is not this
    /// Sequence.
    /// </summary>
    private bool OwnsScalarChannel(IwAnimationChannel? channel) => channel?.IsScalar == true && channel.Track?.Parent == Sequence;
    private static bool IsScalarKind(IwAnimationChannelKind kind) => kind is IwAnimationChannelKind.Transparency or IwAnimationChannelKind.FocalLength or IwAnimationChannelKind.FocusDistance or IwAnimationChannelKind.Aperture or IwAnimationChannelKind.Opacity;

    /// <summary>
    /// Opacity and any unlisted kind default to 1.
    /// </summary>
    internal static double DefaultScalarValue(IwAnimationChannelKind kind) => kind switch
    {
      IwAnimationChannelKind.Transparency => 1,
      IwAnimationChannelKind.FocalLength => 50,
      IwAnimationChannelKind.FocusDistance => 100,
      IwAnimationChannelKind.Aperture => 2.8,
      _ => 1
    };

    /// <summary>
    /// Transparency and opacity stay within 0 to 1. The other kinds are only kept above zero, so -3
    /// becomes double.Epsilon, the smallest positive double.
    /// </summary>
    internal static double ClampScalarValue(IwAnimationChannelKind kind, double value) => kind is IwAnimationChannelKind.Transparency or IwAnimationChannelKind.Opacity
      ? Math.Clamp(value, 0, 1)
      : Math.Max(double.Epsilon, value);

    internal static void AddKeyframeWithInheritedEasing(IwAnimationChannel channel, IwAnimationKeyframe key)
    {
      // Values are inherited only when the key falls strictly inside a segment. A key exactly on a
      // segment boundary, or outside every segment, keeps its own easing and path.
      var segment = channel.Segments.FirstOrDefault(s => s.Start < key.Time && key.Time < s.End);
      if (segment is not null)
      {
        key.EaseIn = segment.EaseOut;
        key.EaseOut = segment.EaseIn;
        key.PathToNext = segment.PositionPath;
      }
      channel.AddKeyframe(key);
    }

    // Track keys are snapped playback-time keys. Map them back into authored time
    // before the actual write path applies the channel's time warp again.
    private double TrackKeyInsertionTime(IwAnimationTrack track, double playhead)
    {
      // Only a playhead inside the track's playback span is mapped, with repeats included. Outside
      // that span the raw playhead is just snapped.
      var isInsideTrack = playhead >= track.Start && playhead <= track.PlaybackEnd;
      return SnapTime(isInsideTrack ? track.MapPlaybackTime(playhead, includeRepeat: true) : playhead);
    }

    /// <summary>
    /// Holds the end poses beyond the key range. With keys at 1 and 4, an authored time of 6
    /// samples at 4. This needs at least one keyframe, and the callers check for that.
    /// </summary>
    private static double TrackKeySampleTime(IwAnimationTrack track, double authoredTime) => Math.Clamp(authoredTime, track.Keyframes[0].Time, track.Keyframes[^1].Time);

    /// <summary>
    /// Produces one track per selected node and removes duplicates when several nodes share a
    /// track. It is filtered by CanInsertTrackKey at the current Time.
    /// </summary>
    internal IwAnimationTrack[] KeyInsertionTracks => Selection.SelectedNodes
      .Select(AnimationSelection.TrackOf)
      .Where(t => CanInsertTrackKey(t, Time))
      .Distinct()
      .ToArray();

    internal void InsertSelectedTrackKeys()
    {
      // Pausing first keeps Time fixed while every track is sampled.
      RequestPause();
      var playhead = Time;
      // Capture every selected track's pose in one pass before mutating.
      var samples = KeyInsertionTracks
        .Select(track =>
        {
          var time = TrackKeyInsertionTime(track, playhead);
          var sampleTime = TrackKeySampleTime(track, time);
          return (Track: track, Time: time,
                  ObjectView: track.Kind == IwAnimationTrackKind.Objects ? ObjectTransformAnimation.Evaluate(track.ObjectTransformKeys, sampleTime) : default,
                  CameraView: track.Kind == IwAnimationTrackKind.Camera ? IwCameraAnimation.Evaluate(Sequence!.CameraKeys, sampleTime) : default);
        })
        .Where(s => (s.ObjectView is not null || s.CameraView is not null) &&
                    !s.Track.PrimaryChannel.Keyframes.Any(k => Math.Abs(k.Time - s.Time) < 1.0 / Sequence!.FramesPerSecond - 1e-9))
        .ToArray();
      // Samples that reach this point have a pose and no primary-channel key closer than one
      // frame. The 1e-9 slack lets a key exactly one frame away count as free. When no samples are
      // left, the method returns without a status message.
      if (samples.Length == 0) return;
      Change(() =>
      {
        foreach (var sample in samples)
        {
          // Object samples upsert a transform key. Camera samples add a camera key that inherits
          // segment easing and takes its path from the nearest earlier key, or "Linear" when there
          // is none.
          if (sample.ObjectView is not null) UpsertObjectKeyframe(sample.Track, sample.ObjectView, sample.Time);
          else AddKeyframeWithInheritedEasing(sample.Track.PrimaryChannel, new IwCameraKeyframe { Time = sample.Time, View = sample.CameraView!, PathToNext = sample.Track.Keyframes.LastOrDefault(k => k.Time < sample.Time)?.PathToNext ?? "Linear" });
          Sequence!.Length = Math.Max(Sequence.Length, sample.Track.PlaybackEnd);
        }
      });
      // Camera following is enabled only after the change, and only if some camera key was
      // written.
      if (samples.Any(s => s.CameraView is not null)) EnableCameraFollowingForOperation();
      SetStatus($"Inserted keyframes into {samples.Length} selected tracks.");
    }

    internal bool CanInsertObjectTrackKeyDuringEdit(IwAnimationTrack? track, double playhead)
    {
      // Requires an edit already in progress, meaning editStart is set, with no timing edit and no
      // running command. The track must be an object track in this Sequence with at least one
      // transform key, and the playhead must be finite and within 0 to MaximumTime.
      if (Node.IsDisposed || editStart is null || timingEdit is not null || executingCommand || track is null || track.IsDisposed || track.Kind != IwAnimationTrackKind.Objects || track.Parent != Sequence || !double.IsFinite(playhead) || playhead < 0 || playhead > MaximumTime || track.ObjectTransformKeys.Count == 0) return false;
      var at = TrackKeyInsertionTime(track, playhead);
      var frame = 1 / Sequence!.FramesPerSecond;
      // Rejects any time within one frame of an existing transform key, and any time that would
      // break the playback limit.
      return !track.ObjectTransformKeys.Any(key => Math.Abs(key.Time - at) < frame - 1e-9) && FitsTrackPlayback(track, null, at);
    }

    internal IwObjectTransformKeyframe? InsertObjectTrackKeyDuringEdit(IwAnimationTrack track, double playhead)
    {
      if (!CanInsertObjectTrackKeyDuringEdit(track, playhead))
        return null;
      var at = TrackKeyInsertionTime(track, playhead);
      var pose = ObjectTransformAnimation.Evaluate(track.ObjectTransformKeys, TrackKeySampleTime(track, at));
      if (pose is null)
        return null;
      // Because this runs inside an ongoing edit, it writes directly and calls Notify instead of
      // opening a new Change.
      var key = UpsertObjectKeyframe(track, pose, at);
      Notify();
      return key;
    }

    internal bool CanInsertTrackKey(IwAnimationTrack? track, double at)
    {
      if (!AnimationEditCommand.CanEdit(this) || TrackStateEditing || track is null
        || track.IsDisposed || track.Parent != Sequence
        || !double.IsFinite(at) || at < 0 || at > MaximumTime || track.Keyframes.Count == 0)
        return false;
      var authoredTime = TrackKeyInsertionTime(track, at);
      if (track.Kind == IwAnimationTrackKind.Objects)
        return InsertKeyframeAnimationCmd.CanExecute(this, track, authoredTime);
      // A track that is not an object track is insertable only when it is the Sequence's camera
      // track. A key within one frame is passed as the key being replaced.
      return ReferenceEquals(track, Sequence!.CameraTrack)
        && FitsTrackPlayback(track, track.Keyframes.FirstOrDefault(k => Math.Abs(k.Time - authoredTime) < 1.0 / Sequence!.FramesPerSecond - 1e-9), authoredTime);
    }

    internal void InsertTrackKey(IwAnimationTrack track, double at)
    {
      if (!CanInsertTrackKey(track, at))
        return;
      RequestPause();
      var time = TrackKeyInsertionTime(track, at);
      var sampleTime = TrackKeySampleTime(track, time);
      if (track.Kind == IwAnimationTrackKind.Objects)
      {
        var pose = ObjectTransformAnimation.Evaluate(track.ObjectTransformKeys, sampleTime);
        if (pose is null)
          return;
        // On success, the new object key is selected and the playhead moves to it.
        var key = SetObjectKeyframe(track, pose, time);
        if (key is not null)
        {
          SelectAnimationNode(key);
          Seek(key.Time, false);
        }
      }
      else
      {
        var view = IwCameraAnimation.Evaluate(Sequence!.CameraKeys, sampleTime);
        if (view is null) return;
        // Seeking to the mapped authored time first means the AtPlayhead capture writes the
        // sampled view there.
        Seek(time, false);
        CaptureCamera(view, CameraCaptureKind.AtPlayhead);
      }
    }
    /// <summary>
    /// Serializes the current Sequence, which must be non-null here.
    /// </summary>
    public string Serialize() => SerializeSequence(Sequence!);
  }
}
