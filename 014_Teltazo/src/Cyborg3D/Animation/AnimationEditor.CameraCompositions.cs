/*
 * Handles mirrored playback on object tracks, saved camera compositions (views) and the
 * transitions between camera keyframes, and checks how far an object track can be extended. Most
 * edit methods validate first and then make every mutation inside one Change callback, so a failed
 * check leaves the sequence untouched. Many entry points pause playback and enable camera
 * following before acting. The selected composition is stored only as its GUID and looked up again
 * on each access. A transition is the selected camera key paired with the key before it in
 * Sequence.CameraKeys.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

public sealed partial class AnimationEditor
{
    #region Saved camera compositions

    /// <summary>
    /// Raised by RequestCompositionCapture after playback is paused and camera following is
    /// enabled; the kind and optional name are passed through unchanged.
    /// </summary>
    public event Action<CompositionCaptureKind, string?>? CompositionCaptureRequested;

    /// <summary>
    /// A null enabled or offset keeps each track's current value. Every track is validated before
    /// any change is made, so one bad track means nothing is applied.
    /// </summary>
    internal bool TrySetObjectMirrors(
        IEnumerable<IwAnimationTrack> tracks,
        bool? enabled,
        double? offset,
        out string? error)
    {
        // Preset so that each early false return below carries this message.
        error = "Select available object tracks and finish the current animation operation before changing Mirror.";
        // Distinct drops repeated tracks, and a null sequence becomes empty, which then fails the
        // check below.
        IwAnimationTrack[] requested = tracks?.Distinct().ToArray() ?? [];
        if (!AnimationEditCommand.CanEdit(this) || requested.Length == 0 ||
            requested.Any(t => t == null || t.IsDisposed || t.Kind != IwAnimationTrackKind.Objects || t.Parent != Sequence))
        {
            return false;
        }

        // For example, enabled null and offset 2 keeps each track's own MirrorPlayback and sets
        // every offset to 2.
        var values = requested.Select(
            t => (Track: t, Enabled: enabled ?? t.MirrorPlayback, Offset: offset ?? t.MirrorOffset)).ToArray();
        foreach (var value in values)
        {
            // The first failing track stops the loop, and its name is put in front of the
            // validation message.
            if (!ValidateObjectMirror(value.Track, value.Enabled, value.Offset, out error))
            {
                error = value.Track.Name + ": " + error;
                return false;
            }
        }

        // Cleared before the no-op check so that both successful returns report no error.
        error = null;
        // Nothing is recorded when every track already has the requested values.
        if (values.All(v => v.Track.MirrorPlayback == v.Enabled && v.Track.MirrorOffset == v.Offset))
        {
            return true;
        }

        RequestPause();
        Change(() =>
        {
            foreach (var value in values)
            {
                ApplyObjectMirror(value.Track, value.Enabled, value.Offset);
            }
        });
        return true;
    }

    /// <summary>
    /// Each offset is max(Time, End) - End, so the mirrored return starts at the playhead when the
    /// playhead is past the track end, and right at the end otherwise. For example, End 4 and Time
    /// 6 give offset 2, while Time 3 gives offset 0.
    /// </summary>
    internal bool MirrorTracksAtPlayhead(IEnumerable<IwAnimationTrack> tracks)
    {
        if (!AnimationEditCommand.CanEdit(this))
        {
            SetStatus(
                "Accept or cancel the current keyframe edit before using Mirror Track.");
            return false;
        }
        var targets = MirrorTargets(tracks);
        if (targets.Length == 0)
        {
            SetStatus("Select object animation tracks, or their keyframes or segments, to mirror.");
            return false;
        }
        var offsets = targets.Select(t => Math.Max(Time, t.End) - t.End).ToArray();
        // Every target is checked before Change runs, so a failure leaves all tracks as they were.
        for (var i = 0; i < targets.Length; i++)
        {
            if (!ValidateObjectMirror(targets[i], true, offsets[i], out var error))
            {
                SetStatus(targets[i].Name + ": " + error);
                return false;
            }
        }

        RequestPause();
        Change(() =>
        {
            for (var i = 0; i < targets.Length; i++)
            {
                ApplyObjectMirror(targets[i], true, offsets[i]);
            }
        });
        // A single target reports its actual mirror start and playback end; several targets get a
        // count instead.
        SetStatus(targets.Length == 1
            ? $"Mirrored return starts at {AnimationTime.Duration(targets[0].MirrorStart)} and finishes at {AnimationTime.Duration(targets[0].PlaybackEnd)}. The forward keyframes are unchanged."
            : $"Mirrored {targets.Length} object tracks at the playhead, after each track's forward motion. The forward keyframes are unchanged.");
        return true;
    }

    /// <summary>
    /// Resolved on every read. It is null when nothing is selected or the stored id no longer
    /// matches any composition, for example after a delete.
    /// </summary>
    public IwCameraComposition? SelectedComposition => Sequence.CameraCompositions.FirstOrDefault(c => c.UniqueGUID == selectedCompositionId);

    public void RequestCompositionCapture(
        CompositionCaptureKind kind,
        string? name)
    {
        RequestPause();
        EnableCameraFollowingForOperation();
        CompositionCaptureRequested?.Invoke(kind, name);
    }

    public void SelectComposition(IwCameraComposition? composition)
    {
        // Only the GUID is kept, so a disposed or replaced composition stops resolving.
        selectedCompositionId = composition?.UniqueGUID;
        Notify();
    }

    /// <summary>
    /// Camera following is enabled even when nothing is selected. Otherwise path inspection is
    /// left, and the view is previewed as the composition evaluated at the current Time with the
    /// sequence's camera-up applied.
    /// </summary>
    public void ShowComposition()
    {
        EnableCameraFollowingForOperation();
        var composition = SelectedComposition;
        if (composition == null)
        {
            return;
        }
        InspectCameraPath(false);
        CameraPreviewRequested?.Invoke(Sequence.ApplyCameraUp(composition.Evaluate(Time)));
        SetStatus("Composing " + composition.Name + ". Adjust the viewport, then Update saved view.");
    }

    /// <summary>
    /// The name is trimmed. An empty name becomes the first free "View n", compared ignoring case:
    /// with View 1 and View 2 taken, the result is View 3. Any name over 500 characters, or one
    /// equal to another composition's name ignoring case, throws InvalidDataException. The except
    /// argument lets a rename keep the composition's own name.
    /// </summary>
    private string CompositionName(string? name, IwCameraComposition? except = null)
    {
        name = name?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            var number = 1;
            while (Sequence.CameraCompositions.Any(
                c => c.Name.Equals($"View {number}", StringComparison.OrdinalIgnoreCase)))
            {
                number++;
            }
            name = $"View {number}";
        }
        if (name.Length > 500 ||
            Sequence.CameraCompositions.Any(
                c => c != except && c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Choose a unique saved-view name (up to 500 characters).");
        }
        return name;
    }

    public IwCameraComposition? CaptureComposition(
        IwCameraPose pose,
        CompositionCaptureKind kind,
        string? name = null,
        SceneCamera? sceneCamera = null)
    {
        EnableCameraFollowingForOperation();
        if (InspectingCameraPath)
        {
            SetStatus("Return from path inspection before saving a composition.");
            return null;
        }
        // Validated before anything is changed.
        pose.Validate();
        // Save always creates a new composition; the other kinds update the selected one and fail
        // with a status message if there is none.
        IwCameraComposition? source = kind == CompositionCaptureKind.Save ? null : SelectedComposition;
        if (kind != CompositionCaptureKind.Save && source == null)
        {
            SetStatus("Select a saved view first.");
            return null;
        }
        // For Save, an invalid name throws out of this method before Change runs.
        string nextName = kind == CompositionCaptureKind.Save
            ? CompositionName(name)
            : source!.Name;
        Change(() =>
        {
            // The new composition is created inside Change, so its creation is part of the same
            // edit as its first view.
            source ??= new IwCameraComposition(Sequence) { Name = nextName };
            // The last argument is true for Keyframe captures, or when the composition already has
            // more than one key.
            source.SetView(Time, pose, kind == CompositionCaptureKind.Keyframe || source.Keys.Count > 1);
            if (sceneCamera != null)
            {
                LinkSceneCamera(source, sceneCamera);
            }
            // The sequence length only grows, up to the composition's last key time. Version is
            // raised to at least 3.
            Sequence.Length = Math.Max(Sequence.Length, source.Keys[source.Keys.Count - 1].Time);
            Sequence.Version = Math.Max(Sequence.Version, 3);
        });
        SelectComposition(source);
        SetStatus(kind == CompositionCaptureKind.Save
            ? "Saved " + source!.Name + ". Add it to the camera sequence when ready."
            : "Updated " + source!.Name + "; all linked camera transitions use this composition.");
        return source;
    }

    public void RenameComposition(string? name)
    {
        EnableCameraFollowingForOperation();
        var source = SelectedComposition;
        if (source == null)
        {
            return;
        }
        string value;
        try
        {
            // A rejected name only sets the status message; the composition keeps its old name.
            value = CompositionName(name, source);
            Change(() => source.Name = value);
        }
        catch (InvalidDataException error) { SetStatus(error.Message); }
    }

    public void DeleteComposition()
    {
        EnableCameraFollowingForOperation();
        var source = SelectedComposition;
        if (source == null)
        {
            return;
        }
        // A composition still referenced by any camera key is not deleted.
        if (Sequence.CameraKeys.Any(k => k.Composition == source))
        {
            SetStatus("This view is used in the camera sequence. Remove or reassign its camera nodes first.");
            return;
        }
        Change(() => source.Dispose());
        SelectComposition(null);
    }

    /// <summary>
    /// The new key goes at the snapped playhead, or at the last key time plus the transition
    /// duration, or at 0 when there are no keys. For example, with the last key at 2.0 and a
    /// duration of 1.5, the key lands at the snapped 3.5. A non-finite duration or one shorter than
    /// a frame returns null without a status message.
    /// </summary>
    public IwCameraKeyframe? AddCompositionToSequence(double transitionDuration, bool atPlayhead = false)
    {
        EnableCameraFollowingForOperation();
        var source = SelectedComposition;
        if (source == null)
        {
            SetStatus("Save or select a view first.");
            return null;
        }
        if (!double.IsFinite(transitionDuration) ||
            transitionDuration < 1.0 / Sequence.FramesPerSecond)
        {
            return null;
        }
        RequestPause();
        var keys = Sequence.CameraKeys;
        double at = atPlayhead ? SnapTime(Time) :
            (keys.Count == 0 ? 0 : SnapTime(keys[keys.Count - 1].Time + transitionDuration));
        if (at > MaximumTime)
        {
            SetStatus("The transition would exceed the maximum animation duration.");
            return null;
        }
        // An existing key closer than just under one frame to the target is reused. At 25 fps that
        // is anything within about 0.04 s.
        var key = keys.FirstOrDefault(k => Math.Abs(k.Time - at) <
            1.0 / Sequence.FramesPerSecond - 1e-9);
        Change(() =>
        {
            if (key == null)
            {
                key = new IwCameraKeyframe { Time = at };
                AddKeyframeWithInheritedEasing(Sequence.GetOrCreateCameraTrack().PrimaryChannel, key);
            }
            // Existing composition references are removed first so the key ends up linked to this
            // composition alone. ToArray copies the children before they are disposed.
            foreach (var old in key.GetChildren().OfType<IwCameraCompositionReference>().ToArray())
            {
                old.Dispose();
            }
            // The key's stored view is the composition evaluated at the key time.
            key!.View = source.Evaluate(at);
            new IwCameraCompositionReference(key) { CompositionId = source.UniqueGUID };
            Sequence.Length = Math.Max(Sequence.Length, at);
            Sequence.Version = Math.Max(Sequence.Version, 3);
        });
        SelectCameraKey(key);
        Seek(key!.Time, true);
        SetStatus($"{source!.Name} linked at {at:0.##} s. Revise the saved view to update every use.");
        return key;
    }

    /// <summary>
    /// FindIndex returns -1 when no key is selected and 0 for the first key, and both give null
    /// because neither has a previous key.
    /// </summary>
    public (IwCameraKeyframe Outgoing, IwCameraKeyframe Incoming)? SelectedTransition
    {
        get
        {
            var keys = Sequence.CameraKeys;
            int incoming =
                keys.ToList().FindIndex(k => k.Id == SelectedCameraKey?.Id);
            return incoming <= 0 ? null : (keys[incoming - 1], keys[incoming]);
        }
    }

    /// <summary>
    /// The new duration is snapped and held to at least one frame. The incoming key and every later
    /// key shift by the same delta, so their spacing is kept. For example, outgoing at 2, incoming
    /// at 5 and a new duration of 4 give delta 1, and every key at 5 or later moves 1 s later.
    /// </summary>
    public void SetTransitionDuration(double duration)
    {
        EnableCameraFollowingForOperation();
        if (SelectedTransition is not var (outgoing, incoming) || !double.IsFinite(duration))
        {
            return;
        }
        duration = Math.Max(1.0 / Sequence.FramesPerSecond, SnapTime(duration));
        double delta = duration - (incoming.Time - outgoing.Time);
        // This includes the incoming key itself, so the array is never empty.
        var following = Sequence.CameraKeys.Where(k => k.Time >= incoming.Time).ToArray();
        if (following[following.Length - 1].Time + delta > MaximumTime)
        {
            SetStatus("The transition would exceed the maximum animation duration.");
            return;
        }
        Change(() =>
        {
            foreach (var key in following)
            {
                key.Time += delta;
            }
            Sequence.Length = Math.Max(Sequence.Length, following[following.Length - 1].Time);
        });
        // incoming.Time has already been shifted, so this seeks to its new position.
        Seek(incoming.Time, false);
    }

    /// <summary>
    /// Eased progress at the playhead, as 0 to 100. It uses the outgoing segment's own curve when
    /// there is one, and otherwise the key eases applied to the linear fraction.
    /// </summary>
    public double TransitionBlend
    {
        get
        {
            if (SelectedTransition is not var (outgoing, incoming))
            {
                return 0;
            }
            return 100 * (outgoing.OutgoingSegment?.Progress(Time) ?? IwAnimationTiming.Progress(
                (Time - outgoing.Time) / (incoming.Time - outgoing.Time),
                outgoing.EaseOut, incoming.EaseIn));
        }
    }

    /// <summary>
    /// Inverts the progress curve: the target percentage is turned into a time fraction by
    /// bisection. This relies on progress rising with the fraction. Forty halvings narrow the
    /// interval to about 1e-12.
    /// </summary>
    public void PreviewTransitionBlend(double percent)
    {
        EnableCameraFollowingForOperation();
        if (SelectedTransition is not var (outgoing, incoming) || !double.IsFinite(percent))
        {
            return;
        }
        RequestPause();
        InspectCameraPath(false);
        double target = Math.Clamp(percent / 100, 0, 1), low = 0, high = 1;
        for (int i = 0; i < 40; ++i)
        {
            double middle = (low + high) / 2;
            double value = outgoing.OutgoingSegment?.Progress(outgoing.Time + middle * (incoming.Time - outgoing.Time))
                ?? IwAnimationTiming.Progress(middle, outgoing.EaseOut, incoming.EaseIn);
            if (value < target) low = middle; else high = middle;
        }
        // Targets of exactly 0 and 1 are mapped straight to the transition's endpoints, without
        // using the bisection result.
        double fraction = target == 0 ? 0 : target == 1 ? 1 : (low + high) / 2;
        Seek(outgoing.Time + fraction * (incoming.Time - outgoing.Time), true);
    }

    public void SetTransitionEasing(double departure, double arrival)
    {
        EnableCameraFollowingForOperation();
        if (SelectedTransition is not var (outgoing, incoming) ||
            !double.IsFinite(departure) ||
            !double.IsFinite(arrival))
        {
            return;
        }
        RequestPause();
        Change(() =>
        {
            // Both eases are clamped to 0 to 100; non-finite values were already rejected above.
            outgoing.EaseOut = Math.Clamp(departure, 0, 100);
            incoming.EaseIn = Math.Clamp(arrival, 0, 100);
        });
    }

    public void SetCompositionViewAngle(double angle)
    {
        EnableCameraFollowingForOperation();
        var source = SelectedComposition;
        // Angles outside 0.01 to 179 are ignored without a status message.
        if (source == null || !double.IsFinite(angle) || angle < 0.01 || angle > 179)
        {
            return;
        }
        Change(() =>
        {
            // Only ViewAngle changes; the rest of the pose comes from the composition evaluated at
            // the current Time.
            source.SetView(Time, source.Evaluate(Time) with { ViewAngle = angle },
                source.Keys.Count > 1);
            Sequence.Length = Math.Max(Sequence.Length,
                source.Keys[source.Keys.Count - 1].Time);
        });
        ShowComposition();
    }

    #endregion

    #region Object track extension

    /// <summary>
    /// Proposed end = End + max(one frame, snapped seconds). The checks are: frame rate 1 to 240;
    /// seconds at least one frame and no more than fits under MaximumTime; playback end within
    /// 86400 s (24 hours) plus a tiny tolerance; at least two transform keys; and the key limit.
    /// end is track.End on failures before the new end is computed, and the proposed end on later
    /// failures.
    /// </summary>
    internal bool TryGetObjectExtensionTime(IwAnimationTrack track, double seconds, out double end, out string? error)
    {
        RequireObjectTrack(track);
        end = track.End;
        error = "Extend by must be at least one frame and fit within the 24-hour animation limit.";
        int frames = Sequence.FramesPerSecond;
        if (frames < 1 || frames > 240)
        {
            return false;
        }
        double minimumDuration = 1.0 / Sequence.FramesPerSecond;
        if (!double.IsFinite(seconds) || seconds < minimumDuration - 1e-9 ||
            seconds > MaximumTime - track.End)
        {
            return false;
        }
        end = track.End + Math.Max(minimumDuration, SnapTime(seconds));
        if (!double.IsFinite(end) || end > MaximumTime ||
            track.GetPlaybackEnd(track.Start, end) > 86400.000000001)
        {
            return false;
        }
        var keys = track.ObjectTransformKeys;
        if (keys.Count < 2)
        {
            error = "The object track needs at least two transform keyframes.";
            return false;
        }
        // Tail is the gap between the last transform key and the track end. It must be either
        // about zero or at least one frame.
        double tail = track.End - keys[keys.Count - 1].Time;
        if (tail > 1e-9 && tail < minimumDuration - 1e-9)
        {
            error = "The track ends less than one frame after its last transform key. Align the channel endpoints before extending.";
            return false;
        }
        // The limit counts two added keys when there is a tail and one otherwise, against a cap of
        // 10000.
        if (keys.Count + (tail > 1e-9 ? 2 : 1) > 10000)
        {
            error = "This channel has reached the keyframe limit.";
            return false;
        }
        error = null;
        return true;
    }

    #endregion
}
