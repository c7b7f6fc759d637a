/*
 * Snapshots one track's keyframe timing and easing, its mirror settings, the sequence length and
 * the editor time before a timing gesture. It snapshots them again in Complete and replays either
 * snapshot for execute or undo. Complete trims both key arrays to the keys whose recorded state
 * differs, so Apply only rewrites those keys. Apply writes key fields by id, then rebuilds or
 * removes camera mirror settings with their original ids, refreshes guid maps, and finally
 * restores length and time. The constructor must run before the gesture, and Complete must run
 * after it and before execute or undo.
 */
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;

using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;

/// <summary>
/// A whole-track timing snapshot transaction. Moving a key and its optional mirror occurrence together is one
/// user action even though the two keys have independent command ids, so a before/after exact-state command is
/// appropriate at this track boundary.
/// </summary>
internal sealed class RetimeAnimationCmd : AnimationEditCommand
{
    private readonly Guid trackId;
    /// <summary>
    /// Not readonly because Complete narrows these arrays to changed keys only.
    /// </summary>
    private KeyState[] before;
    private KeyState[] after;
    private readonly MirrorState mirrorBefore;
    private MirrorState mirrorAfter;
    private readonly double lengthBefore, timeBefore;
    private double lengthAfter, timeAfter;

    /// <summary>Captures the exact editable state before a bounded timing gesture.</summary>
    internal RetimeAnimationCmd(AnimationEditor editor, IwAnimationTrack track) : base(editor)
    {
        trackId = track.Id;
        before = CaptureKeys(track);
        mirrorBefore = CaptureMirror(track);
        lengthBefore = editor.Sequence.Length;
        timeBefore = editor.Time;
    }

    /// <summary>
    /// Requires the track to still belong to the editor's current sequence and to have at least one
    /// keyframe.
    /// </summary>
    internal static bool CanExecute(AnimationEditor editor, IwAnimationTrack? track)
        => CanEdit(editor) && track != null && !track.IsDisposed && track.Parent == editor.Sequence && track.AllKeyframes.Count > 0;

    private static KeyState[] CaptureKeys(IwAnimationTrack track)
        => track.AllKeyframes.Select(k => new KeyState(k.Id, k.Time, (k as IwAnimationScalarKeyframe)?.Value, k.EaseIn, k.EaseOut, k.PathToNext,
            k is IwCameraKeyframe { UseDefaultArrivalEasing: true }, k is IwCameraKeyframe { UseDefaultDepartureEasing: true })).ToArray();

    private static MirrorState CaptureMirror(IwAnimationTrack track)
    {
        var settings = track.GetChildren().OfType<IwAnimationTrackMirrorSettings>().SingleOrDefault();
        var timing = settings?.GetChildren().OfType<IwAnimationMirrorReturnTiming>().SingleOrDefault();
        // Duration stays null unless the track has a custom mirror duration, so a default duration
        // is never frozen into the snapshot.
        return new MirrorState(Track: track.Id, SettingsId: settings?.UniqueGUID, TimingId: timing?.UniqueGUID,
            track.MirrorOffset, track.HasCustomMirrorDuration ? track.MirrorDuration : null);
    }

    /// <summary>Captures the final state and removes unchanged records created by numerically inverted pointer motions.</summary>
    internal bool Complete()
    {
        var after = Editor.Sequence.Tracks.Single(t => t.Id == trackId);
        this.after = CaptureKeys(after);
        mirrorAfter = CaptureMirror(after);
        lengthAfter = Editor.Sequence.Length;
        timeAfter = Editor.Time;
        var prior = before.ToDictionary(s => s.Id);
        // Equal counts plus every after id existing before means the same key set, as long as ids
        // are unique; ToDictionary already throws on duplicate ids.
        if (this.after.Length != before.Length || this.after.Any(s => !prior.ContainsKey(s.Id))) throw new InvalidOperationException("A timing gesture cannot change keyframe topology.");
        // Records compare by value, so a key dragged from 1.0 to 1.5 and back to 1.0 equals its
        // prior state and drops out.
        var changed = this.after.Where(s => prior[s.Id] != s).Select(s => s.Id).ToHashSet();
        before = before.Where(s => changed.Contains(s.Id)).ToArray();
        this.after = this.after.Where(s => changed.Contains(s.Id)).ToArray();
        // A change in editor time alone does not count, so such a command reports nothing to
        // record.
        return changed.Count > 0 || mirrorBefore != mirrorAfter || lengthBefore != lengthAfter;
    }

    protected override void ExecuteInternal() => Apply(after, mirrorAfter, lengthAfter, timeAfter);

    protected override void UndoInternal() => Apply(before, mirrorBefore, lengthBefore, timeBefore);

    private void Apply(KeyState[] values, MirrorState mirror, double length, double time)
    {
        var keys = ResolveKeys();
        foreach (var v in values)
        {
            var key = keys[v.Id];
            key.Time = v.Time;
            // The value is written only when the key is scalar and the snapshot holds a value.
            if (key is IwAnimationScalarKeyframe scalar && v.Value is double value) scalar.Value = value;
            key.EaseIn = v.In; key.EaseOut = v.Out; key.PathToNext = v.Path;
            if (key is IwCameraKeyframe camera) { camera.UseDefaultArrivalEasing = v.DefaultArrival; camera.UseDefaultDepartureEasing = v.DefaultDeparture; }
        }

        var track = Editor.Sequence.Tracks.Single(t => t.Id == trackId);
        if (track.Kind == IwAnimationTrackKind.Camera)
        {
            // Mirror state is only touched on camera tracks. A snapshot without settings removes
            // any current settings child, which is the undo path when the gesture created a
            // mirror.
            if (mirror.SettingsId is not Guid settingsId) track.GetChildren().OfType<IwAnimationTrackMirrorSettings>().SingleOrDefault()?.Dispose();
            else
            {
                track.SetMirrorTiming(mirror.Offset, mirror.Duration);
                var settings = track.GetChildren().OfType<IwAnimationTrackMirrorSettings>().Single();
                // SetMirrorTiming can produce settings with a fresh id, so the recorded id is
                // written back.
                settings.UniqueGUID = settingsId;
                if (mirror.TimingId is Guid timingId) settings.GetChildren().OfType<IwAnimationMirrorReturnTiming>().Single().UniqueGUID = timingId;
            }
        }
        track.RefreshAllGuidMaps();
        Editor.Sequence.Length = length;
        Editor.SetCommandTime(time);
    }

    private sealed record KeyState(Guid Id, double Time, double? Value, double In, double Out, string? Path, bool DefaultArrival, bool DefaultDeparture);

    private sealed record MirrorState(Guid Track, Guid? SettingsId, Guid? TimingId, double Offset, double? Duration);
}
