/*
 * Stores a camera pose as a camera keyframe through one undoable command. Execute takes the time
 * from the capture kind and reuses a key less than a frame away from it. When that key already has
 * the pose and no composition, it skips the command entirely. ExecuteFirst writes the pose and
 * creates the camera track and keyframe when they are missing, and RestoreRelated swaps in the
 * composition snapshots taken before and after.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Linq;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class CaptureCameraAnimationCmd : TrackStructureAnimationCommand
{
    private readonly IwCameraPose pose;
    private readonly double at;
    /// <summary>
    /// Id of the keyframe being overwritten; null means a new keyframe is created.
    /// </summary>
    private readonly Guid? existingId;
    /// <summary>
    /// Snapshot of the existing key's composition taken at construction; when it is non-null, the
    /// after snapshot and RestoreRelated do their work.
    /// </summary>
    private readonly AnimationTrackArchive? compositionBefore;
    private AnimationTrackArchive? compositionAfter;
    private Guid resultId;

    private CaptureCameraAnimationCmd(AnimationEditor editor, IwCameraPose pose, double at,
        IwCameraKeyframe? key) : base(editor, editor.Sequence.CameraTrack)
    {
        this.pose = pose; this.at = at; existingId = key?.Id;
        var composition = key?.Composition; compositionBefore = composition is null ? null : AnimationTrackArchive.CaptureNode(composition);
    }

    /// <summary>
    /// Initial capture works on an empty camera track, other kinds need at least one key, and
    /// ReplaceSelected also needs a selected key.
    /// </summary>
    internal static bool CanExecute(AnimationEditor editor, CameraCaptureKind kind) =>
        AnimationEditCommand.CanEdit(editor) && (kind == CameraCaptureKind.Initial || editor.Sequence.CameraKeys.Count > 0) &&
        (kind != CameraCaptureKind.ReplaceSelected || editor.SelectedCameraKey is not null);

    internal static IwCameraKeyframe? Execute(AnimationEditor editor, IwCameraPose pose, CameraCaptureKind kind)
    {
        ArgumentNullException.ThrowIfNull(pose); pose.Validate();
        if (!CanExecute(editor, kind)) return null;
        // Initial goes to time 0, ReplaceSelected keeps the selected key's time, and the others
        // use the snapped current time.
        double at = kind == CameraCaptureKind.Initial ? 0 :
            kind == CameraCaptureKind.ReplaceSelected ? editor.SelectedCameraKey!.Time : editor.SnapTime(editor.Time);
        var existing = kind == CameraCaptureKind.ReplaceSelected ? editor.SelectedCameraKey :
            editor.Sequence.CameraKeys.FirstOrDefault(k => Math.Abs(k.Time - at) < 1 / editor.Sequence.FramesPerSecond - 1e-9);
        // The same view with no composition to update would change nothing, so the existing key is
        // returned without running a command.
        if (existing is { Composition: null } && existing.View == pose) return existing;
        var command = new CaptureCameraAnimationCmd(editor, pose, at, existing);
        // resultId is set while the command executes, so the new or updated key is found by it; a
        // failed command returns null.
        return editor.ExecuteCommand(command) ? editor.Sequence.CameraKeys.Single(k => k.Id == command.resultId) : null;
    }

    protected override void ExecuteFirst(IwAnimationTrack? track)
    {
        if (track is null)
        {
            track = new IwAnimationTrack(null, IwAnimationTrackKind.Camera) { Id = TrackId };
            Editor.Sequence.AddChild(track);
        }
        // An existing key is overwritten in place and keeps its id and time, and only a new key is
        // added through AddKeyframeWithInheritedEasing.
        var key = existingId is { } id ? track.Keyframes.OfType<IwCameraKeyframe>().Single(k => k.Id == id) : new IwCameraKeyframe { Time = at };
        key.View = pose;
        if (existingId is null) AnimationEditor.AddKeyframeWithInheritedEasing(track.PrimaryChannel, key);
        resultId = key.Id;
        // Sequence length only grows, so it always covers the track's playback end.
        Editor.Sequence.Length = Math.Max(Editor.Sequence.Length, track.PlaybackEnd);
        if (compositionBefore is not null) compositionAfter = AnimationTrackArchive.CaptureNode(key.Composition!);
    }

    protected override void RestoreRelated(bool undoing)
    {
        if (compositionBefore is null) return;
        // The live composition with the snapshot's id is disposed before the before or after
        // snapshot is restored into the sequence.
        Editor.Sequence.CameraCompositions.Single(c => c.UniqueGUID == compositionBefore.Id).Dispose();
        (undoing ? compositionBefore : compositionAfter!).RestoreNode(Editor.Sequence);
    }
}
