/*
 * Supplies display text and icon locations for the animation workspace's commands. Each static
 * class pairs a short label, a longer tooltip and two Avalonia avares URIs, one for a 24-pixel
 * icon and one for a 32-pixel icon. No class holds state, and every string getter returns a
 * constant literal, so callers may query them in any order and as often as they like. Only the
 * Undo and Redo classes add behaviour: they gate a call on an AnimationEditor by combining
 * AnimationEditCommand.CanEdit with the editor's own undo or redo flag, and they repeat that check
 * when executed.
 */
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;

/// <summary>
/// The label reads Start Animation, while the class and its icon files use OpenAnimations. Icon
/// file names follow the class name, not the label, so editing the label never requires renaming an
/// asset.
/// </summary>
internal static class OpenAnimationsAnimationCmd
{
    public static string GetCommandName() => "Start Animation";
    /// <summary>
    /// The class only describes the command and has no execute member, so rewording this tooltip
    /// changes no behaviour.
    /// </summary>
    public static string GetToolTip() => "Open the animation ribbon, Animations panel and timeline.";
    /// <summary>
    /// Every class returns a 24 and a 32 variant whose file names end in _24 and _32 to match the
    /// getter. The avares scheme resolves the path inside the named assembly's Avalonia resources,
    /// and because the path is only a string, a wrong path is not caught at compile time.
    /// </summary>
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/OpenAnimations_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/OpenAnimations_32.png";
}

/// <summary>
/// The doubled Animation comes from the rule used throughout: class name equals icon base name plus
/// AnimationCmd. Here the base name RenameAnimation already ends in Animation, giving
/// RenameAnimation_24.png and RenameAnimation_32.png.
/// </summary>
internal static class RenameAnimationAnimationCmd
{
    public static string GetCommandName() => "Rename";
    public static string GetToolTip() => "Rename the selected animation.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/RenameAnimation_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/RenameAnimation_32.png";
}

/// <summary>
/// The label Create Camera is shorter than the CreateAnotherCamera base name, and the tooltip
/// carries the save-and-continue meaning that the label leaves out.
/// </summary>
internal static class CreateAnotherCameraAnimationCmd
{
    public static string GetCommandName() => "Create Camera";
    public static string GetToolTip() => "Save this camera and continue defining another camera.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CreateAnotherCamera_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CreateAnotherCamera_32.png";
}

/// <summary>
/// This label uses sentence case (Edit camera) while others here use title case (Set Initial
/// Camera). The getters return the text exactly as written, so any casing change must be made in
/// the literal itself.
/// </summary>
internal static class EditCameraAnimationCmd
{
    public static string GetCommandName() => "Edit camera";
    public static string GetToolTip() => "Edit the selected scene camera's view and constraints.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/EditCamera_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/EditCamera_32.png";
}

/// <summary>
/// Keep this apart from ShowCamerasAnimationCmd further down. The base names ShowCamera and
/// ShowCameras differ by one letter, and each class points at its own pair of icon files.
/// </summary>
internal static class ShowCameraAnimationCmd
{
    public static string GetCommandName() => "Show camera";
    public static string GetToolTip() => "Preview the selected scene camera without inserting a keyframe.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowCamera_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowCamera_32.png";
}

/// <summary>
/// The label Copy to animation does not name the camera, so only label and tooltip together say
/// what is copied and where it goes.
/// </summary>
internal static class CopyCameraAnimationCmd
{
    public static string GetCommandName() => "Copy to animation";
    public static string GetToolTip() => "Copy the selected scene camera into this animation's saved views.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CopyCamera_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CopyCamera_32.png";
}

/// <summary>
/// The tooltip states that views already copied into animations survive deletion. That promise is
/// text only, since this class carries no behaviour of its own.
/// </summary>
internal static class DeleteCameraAnimationCmd
{
    public static string GetCommandName() => "Delete camera";
    public static string GetToolTip() => "Remove the scene camera. Views already copied into animations remain intact.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DeleteCamera_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DeleteCamera_32.png";
}

/// <summary>
/// Unlike UndoAnimationCmd below, this class exposes only text and icons, with no CanExecute or
/// Execute. Its icons sit in the Animation folder rather than being the root-level S_Undo files,
/// and its tooltip limits it to scene camera changes.
/// </summary>
internal static class UndoCameraAnimationCmd
{
    public static string GetCommandName() => "Undo camera";
    public static string GetToolTip() => "Undo the last scene camera change.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/UndoCamera_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/UndoCamera_32.png";
}

/// <summary>
/// This matches UndoCameraAnimationCmd: it uses the same folder and naming rule (RedoCamera_24 and
/// RedoCamera_32) and likewise has no execution members.
/// </summary>
internal static class RedoCameraAnimationCmd
{
    public static string GetCommandName() => "Redo camera";
    public static string GetToolTip() => "Redo the last scene camera change.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/RedoCamera_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/RedoCamera_32.png";
}

/// <summary>
/// The tooltip ties this command to time zero, the start of the timeline, whereas
/// SetCameraKeyframeAnimationCmd below uses the playhead position.
/// </summary>
internal static class SetInitialCameraAnimationCmd
{
    public static string GetCommandName() => "Set Initial Camera";
    public static string GetToolTip() => "Save the current viewport camera at time zero.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SetInitialCamera_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SetInitialCamera_32.png";
}

/// <summary>
/// The label Camera Keyframe differs from the base name SetCameraKeyframe. The tooltip documents a
/// replace rule: a second capture at the same playhead time replaces the earlier keyframe rather
/// than adding another.
/// </summary>
internal static class SetCameraKeyframeAnimationCmd
{
    public static string GetCommandName() => "Camera Keyframe";
    public static string GetToolTip() => "Capture the current or retained moved camera at the playhead. Replace an existing keyframe at that time.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SetCameraKeyframe_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SetCameraKeyframe_32.png";
}

/// <summary>
/// The label Discard moved view and the base name DiscardCameraDraft refer to the same retained
/// view. The tooltip separates that view from the timeline preview, which stays as it is.
/// </summary>
internal static class DiscardCameraDraftAnimationCmd
{
    public static string GetCommandName() => "Discard moved view";
    public static string GetToolTip() => "Discard the camera view retained for the next keyframe; keep the current timeline preview.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DiscardCameraDraft_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DiscardCameraDraft_32.png";
}

/// <summary>
/// The tooltip speaks of toggling, yet ReturnFromInspectionAnimationCmd below has its own label and
/// icon pair for the way back.
/// </summary>
internal static class InspectCameraPathAnimationCmd
{
    public static string GetCommandName() => "Inspect camera path";
    public static string GetToolTip() => "Step outside the animated view to inspect the camera path. Toggle again to return.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/InspectCameraPath_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/InspectCameraPath_32.png";
}

internal static class ReturnFromInspectionAnimationCmd
{
    public static string GetCommandName() => "Return from inspection";
    public static string GetToolTip() => "Return to the animation camera after inspecting its path.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ReturnFromInspection_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ReturnFromInspection_32.png";
}

/// <summary>
/// The tooltip fixes the undo granularity for point edits: one gizmo drag counts as one undo step,
/// however many intermediate positions the drag passes through.
/// </summary>
internal static class EditCameraPointsAnimationCmd
{
    public static string GetCommandName() => "Edit camera points in 3D";
    public static string GetToolTip() => "Select eye or target points and move them with the gizmo. One drag is one undo step.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/EditCameraPoints_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/EditCameraPoints_32.png";
}

/// <summary>
/// This is the counterpart of EditCameraPointsAnimationCmd; by its tooltip, finishing returns to
/// the normal animation tools.
/// </summary>
internal static class FinishCameraPointsAnimationCmd
{
    public static string GetCommandName() => "Finish editing camera points";
    public static string GetToolTip() => "Finish editing camera points and return to the normal animation tools.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/FinishCameraPoints_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/FinishCameraPoints_32.png";
}

/// <summary>
/// All three keyframe commands act on the selected keyframe. By its tooltip, Show only restores the
/// keyframe's saved view into the viewport, while Replace and Delete below alter the keyframe
/// itself.
/// </summary>
internal static class ShowKeyframeViewAnimationCmd
{
    public static string GetCommandName() => "Show keyframe view";
    public static string GetToolTip() => "Restore the selected keyframe's saved camera view.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowKeyframeView_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowKeyframeView_32.png";
}

/// <summary>
/// The tooltip states that replacing keeps the keyframe's timing and easing, so only the camera
/// view is taken from the viewport.
/// </summary>
internal static class ReplaceKeyframeViewAnimationCmd
{
    public static string GetCommandName() => "Replace keyframe view";
    public static string GetToolTip() => "Replace the selected camera keyframe from the viewport, retaining its timing and easing.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ReplaceKeyframeView_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ReplaceKeyframeView_32.png";
}

internal static class DeleteCameraKeyframeAnimationCmd
{
    public static string GetCommandName() => "Delete camera keyframe";
    public static string GetToolTip() => "Remove the selected camera keyframe. Undo restores it.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DeleteCameraKeyframe_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DeleteCameraKeyframe_32.png";
}

/// <summary>
/// Define camera, Save camera, Save camera view and Cancel camera definition form one group for
/// composing a camera. By their tooltips, Save camera writes to the scene's Cameras collection,
/// while Save camera view stores a composition for the animation.
/// </summary>
internal static class DefineCameraAnimationCmd
{
    public static string GetCommandName() => "Define camera";
    public static string GetToolTip() => "Compose a camera with distance and up constraints before saving its view.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DefineCamera_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DefineCamera_32.png";
}

internal static class SaveCameraAnimationCmd
{
    public static string GetCommandName() => "Save camera";
    public static string GetToolTip() => "Save the defined camera into the scene's Cameras collection.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SaveCamera_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SaveCamera_32.png";
}

internal static class SaveCameraViewAnimationCmd
{
    public static string GetCommandName() => "Save camera view";
    public static string GetToolTip() => "Save the camera composition for use in the animation.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SaveCameraView_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SaveCameraView_32.png";
}

/// <summary>
/// The tooltip says cancelling discards the draft and restores the original viewport view, the one
/// showing before definition started.
/// </summary>
internal static class CancelCameraDefinitionAnimationCmd
{
    public static string GetCommandName() => "Cancel camera definition";
    public static string GetToolTip() => "Discard the camera draft and restore the original viewport view.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CancelCameraDefinition_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CancelCameraDefinition_32.png";
}

/// <summary>
/// The saved-view commands from here on all address a saved camera composition, and each keeps its
/// own icon pair named after its class.
/// </summary>
internal static class SaveViewAnimationCmd
{
    public static string GetCommandName() => "Save view";
    public static string GetToolTip() => "Save the current viewport as a named camera composition.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SaveView_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SaveView_32.png";
}

internal static class ShowSavedViewAnimationCmd
{
    public static string GetCommandName() => "Show saved view";
    public static string GetToolTip() => "Restore the selected saved camera composition.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowSavedView_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowSavedView_32.png";
}

internal static class UpdateSavedViewAnimationCmd
{
    /// <summary>
    /// The label Update from viewport omits the words saved view that the class and icon name
    /// carry. The tooltip notes that camera nodes linked to the view pick up the revision.
    /// </summary>
    public static string GetCommandName() => "Update from viewport";
    public static string GetToolTip() => "Update this saved view from the viewport. Linked camera nodes use the revised view.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/UpdateSavedView_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/UpdateSavedView_32.png";
}

internal static class AddViewToSequenceAnimationCmd
{
    public static string GetCommandName() => "Add view to camera sequence";
    /// <summary>
    /// The tooltip gives the hold rule: appending the same saved view twice in a row leaves the
    /// camera still for the specified duration, since both ends of that span share one view.
    /// </summary>
    public static string GetToolTip() => "Append this saved view after the specified duration. Repeat a view to hold the camera still.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AddViewToSequence_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AddViewToSequence_32.png";
}

internal static class UseViewAtPlayheadAnimationCmd
{
    public static string GetCommandName() => "Use view at playhead";
    /// <summary>
    /// The tooltip describes two outcomes, chosen by whether a camera node already exists at the
    /// playhead time: insert when none exists, reassign when one does.
    /// </summary>
    public static string GetToolTip() => "Insert this composition at the playhead, or reassign the camera node at this time.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/UseViewAtPlayhead_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/UseViewAtPlayhead_32.png";
}

internal static class RenameSavedViewAnimationCmd
{
    public static string GetCommandName() => "Rename saved view";
    public static string GetToolTip() => "Rename the selected saved camera composition.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/RenameSavedView_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/RenameSavedView_32.png";
}


/// <summary>
/// This differs from UseViewAtPlayheadAnimationCmd. By the tooltips, this one captures the source
/// composition's current view as a keyframe, while that one inserts or reassigns a camera node.
/// </summary>
internal static class KeyframeSavedViewAnimationCmd
{
    public static string GetCommandName() => "Keyframe view at playhead";
    public static string GetToolTip() => "Capture this source composition's current view at the playhead.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/KeyframeSavedView_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/KeyframeSavedView_32.png";
}

internal static class DeleteSavedViewAnimationCmd
{
    public static string GetCommandName() => "Delete saved view";
    public static string GetToolTip() => "Delete the selected saved camera composition.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DeleteSavedView_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DeleteSavedView_32.png";
}

/// <summary>
/// The tooltip states two rules: the vector's length is ignored, so (0,0,5) and (0,0,1) give the
/// same up direction, and the eye and look-at points do not move.
/// </summary>
internal static class ApplyUpVectorAnimationCmd
{
    public static string GetCommandName() => "Apply up vector";
    public static string GetToolTip() => "Apply the world-space up direction. Its length does not matter; eye and look-at stay fixed.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ApplyUpVector_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ApplyUpVector_32.png";
}

/// <summary>
/// With distance lock on, the eye stays on a sphere centred on the target. For example, with the
/// eye at (0,0,10) and the target at the origin, the eye stays 10 units from the origin wherever it
/// is moved.
/// </summary>
internal static class MoveEyeAnimationCmd
{
    public static string GetCommandName() => "Move eye";
    public static string GetToolTip() => "Move the camera eye in world coordinates. Distance lock keeps it on a sphere about the target.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/MoveEye_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/MoveEye_32.png";
}

/// <summary>
/// The tooltip links this command to the distance lock of MoveEyeAnimationCmd: free target movement
/// needs the lock turned off.
/// </summary>
internal static class MoveTargetAnimationCmd
{
    public static string GetCommandName() => "Move target";
    public static string GetToolTip() => "Move the look-at target in world coordinates. Unlock distance for free movement.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/MoveTarget_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/MoveTarget_32.png";
}

/// <summary>
/// Reversed playback starts at the later of the playhead and the end of the forward motion. For a
/// motion ending at 4 s, a playhead at 3 s gives a start at 4 s, and a playhead at 6 s gives a
/// start at 6 s.
/// </summary>
internal static class MirrorTrackAnimationCmd
{
    public static string GetCommandName() => "Mirror Track";
    public static string GetToolTip() => "Play each selected object track backward starting at the playhead, but not before its forward motion ends. Keeps the original keys, easing and opacity on each track.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/MirrorTrack_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/MirrorTrack_32.png";
}

/// <summary>
/// The label abbreviates with w/. The tooltip, held as one literal, states that only motions are
/// mirrored, not objects, and that Add To Track must follow.
/// </summary>
internal static class SpatialMirrorAnimationCmd
{
    public static string GetCommandName() => "Mirror w/ Plane";
    public static string GetToolTip() => "Create independent, spatially mirrored copies of the selected object motions across an offset axis or construction plane. No objects are copied or assigned. Use Add To Track afterwards. Timing and reverse playback are preserved.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SpatialMirror_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/SpatialMirror_32.png";
}

/// <summary>
/// Add Motion builds a new motion from the selected scene objects, whereas
/// AddSelectedObjectsAnimationCmd below adds them to an existing track. By their tooltips, both
/// read the current selection.
/// </summary>
internal static class AddMotionAnimationCmd
{
    public static string GetCommandName() => "Add Motion";
    public static string GetToolTip() => "Create a motion from the selected scene objects.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AddMotion_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AddMotion_32.png";
}

internal static class AddSelectedObjectsAnimationCmd
{
    public static string GetCommandName() => "Add Selected Objects";
    public static string GetToolTip() => "Add the currently selected scene objects to this track.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AddSelectedObjects_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AddSelectedObjects_32.png";
}

/// <summary>
/// By the tooltip, deleting a motion keeps its scene objects, and Undo brings the tracks back.
/// </summary>
internal static class DeleteMotionAnimationCmd
{
    public static string GetCommandName() => "Delete Motion";
    public static string GetToolTip() => "Delete selected motions and retain their scene objects. Undo restores the tracks.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DeleteMotion_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DeleteMotion_32.png";
}

internal static class ExtendTrackAnimationCmd
{
    public static string GetCommandName() => "Extend track";
    /// <summary>
    /// Extend by (s) names an input in seconds. The new end keyframe is appended after the existing
    /// ones, leaving earlier timing unchanged.
    /// </summary>
    public static string GetToolTip() => "Accept the motion and append an end keyframe using Extend by (s). Existing timing is preserved.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ExtendTrack_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ExtendTrack_32.png";
}

/// <summary>
/// Play / Pause Forward, Play forward and Pause animation are separate classes with separate icons.
/// The first combines both actions in one command, and the other two split them.
/// </summary>
internal static class PlayPauseAnimationCmd
{
    public static string GetCommandName() => "Play / Pause Forward";
    public static string GetToolTip() => "Play or pause camera and object animation forward.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/PlayPause_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/PlayPause_32.png";
}

internal static class PlayAnimationCmd
{
    public static string GetCommandName() => "Play forward";
    public static string GetToolTip() => "Play camera and object animation forward. Click again to pause.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/Play_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/Play_32.png";
}

internal static class PauseAnimationCmd
{
    public static string GetCommandName() => "Pause animation";
    public static string GetToolTip() => "Pause animation at the current time.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/Pause_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/Pause_32.png";
}

/// <summary>
/// Play backward has the same click-again-to-pause wording as Play forward but runs in reverse.
/// </summary>
internal static class PlayBackwardAnimationCmd
{
    public static string GetCommandName() => "Play backward";
    public static string GetToolTip() => "Play camera and object animation backward. Click again to pause.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/PlayBackward_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/PlayBackward_32.png";
}

/// <summary>
/// By their tooltips, both Go to end and Go to Start pause before moving the playhead. Their labels
/// differ in capitalisation, and the getters return them unchanged.
/// </summary>
internal static class GoToEndAnimationCmd
{
    public static string GetCommandName() => "Go to end";
    public static string GetToolTip() => "Pause and move the playhead to the end.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/GoToEnd_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/GoToEnd_32.png";
}

internal static class GoToStartAnimationCmd
{
    public static string GetCommandName() => "Go to Start";
    public static string GetToolTip() => "Pause and move the playhead to the beginning.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/GoToStart_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/GoToStart_32.png";
}

/// <summary>
/// Previous and Next move by one frame, so the step in seconds depends on the frame rate: at 30
/// frames per second, one step is about 0.033 s.
/// </summary>
internal static class PreviousFrameAnimationCmd
{
    public static string GetCommandName() => "Previous frame";
    public static string GetToolTip() => "Move the playhead back one frame.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/PreviousFrame_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/PreviousFrame_32.png";
}

internal static class NextFrameAnimationCmd
{
    public static string GetCommandName() => "Next frame";
    public static string GetToolTip() => "Move the playhead forward one frame.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/NextFrame_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/NextFrame_32.png";
}

/// <summary>
/// Only this class and RedoAnimationCmd carry behaviour. The string getters are declared public,
/// but because the class is internal, none of them is reachable outside the assembly.
/// </summary>
internal static class UndoAnimationCmd
{
    /// <summary>
    /// Both conditions must hold, with AnimationEditCommand.CanEdit checked first. The &amp;&amp;
    /// short-circuits, so editor.CanUndo is not read when editing is not allowed.
    /// </summary>
    internal static bool CanExecute(AnimationEditor editor) => AnimationEditCommand.CanEdit(editor) && editor.CanUndo;
    /// <summary>
    /// Execute re-runs CanExecute instead of relying on the command being disabled in the UI. A
    /// call while editing is blocked or nothing can be undone does nothing and reports nothing.
    /// </summary>
    internal static void Execute(AnimationEditor editor) { if (CanExecute(editor)) editor.Undo(); }
    public static string GetCommandName() => "Undo";
    public static string GetToolTip() => "Undo the last animation edit.";
    /// <summary>
    /// These icons come from the Resources root with the S_ prefix, not from the Animation folder,
    /// so the icon-naming rule of the other classes does not apply here.
    /// </summary>
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/S_Undo_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/S_Undo_32.png";
}

internal static class RedoAnimationCmd
{
    /// <summary>
    /// This is the same gate as UndoAnimationCmd, with CanRedo in place of CanUndo; CanEdit is
    /// again evaluated first.
    /// </summary>
    internal static bool CanExecute(AnimationEditor editor) => AnimationEditCommand.CanEdit(editor) && editor.CanRedo;
    /// <summary>
    /// This is the same guarded call: a Redo request with editing blocked or nothing to redo is
    /// ignored.
    /// </summary>
    internal static void Execute(AnimationEditor editor) { if (CanExecute(editor)) editor.Redo(); }
    public static string GetCommandName() => "Redo";
    public static string GetToolTip() => "Redo the last animation edit.";
    /// <summary>
    /// Like Undo, this class uses the root-level S_ icon pair instead of the Animation folder.
    /// </summary>
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/S_Redo_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/S_Redo_32.png";
}

/// <summary>
/// By their tooltips, Fit, Zoom in and Zoom out act on the timeline's visible range, not on
/// animation data.
/// </summary>
internal static class FitTimelineAnimationCmd
{
    public static string GetCommandName() => "Fit";
    public static string GetToolTip() => "Fit the complete animation into the visible timeline width.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/FitTimeline_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/FitTimeline_32.png";
}

internal static class ZoomInAnimationCmd
{
    public static string GetCommandName() => "Zoom in";
    public static string GetToolTip() => "Zoom into the animation timeline.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ZoomIn_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ZoomIn_32.png";
}

internal static class ZoomOutAnimationCmd
{
    public static string GetCommandName() => "Zoom out";
    public static string GetToolTip() => "Zoom out of the animation timeline.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ZoomOut_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ZoomOut_32.png";
}

internal static class FCurvesAnimationCmd
{
    /// <summary>
    /// The ellipsis is part of the literal label, as it is for Render Animation..., so it appears
    /// exactly as written. The icon base name FCurves drops the hyphen.
    /// </summary>
    public static string GetCommandName() => "F-Curves...";
    public static string GetToolTip() => "Open the floating editor for animated scalar properties.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/FCurves_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/FCurves_32.png";
}

/// <summary>
/// The base name RenderAnimation produces the doubled Animation in the class name, as with
/// RenameAnimationAnimationCmd.
/// </summary>
internal static class RenderAnimationAnimationCmd
{
    public static string GetCommandName() => "Render Animation...";
    public static string GetToolTip() => "Render numbered frames of the active animation with its chosen camera source.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/RenderAnimation_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/RenderAnimation_32.png";
}

/// <summary>
/// By its tooltip, Preview differs from Render Animation: it uses viewport shading at a chosen
/// resolution, writes an MP4 file and leaves the scene unchanged.
/// </summary>
internal static class PreviewAnimationAnimationCmd
{
    public static string GetCommandName() => "Animation Preview";
    public static string GetToolTip() => "Create a viewport-shaded preview at the selected resolution and save an MP4 without changing the scene.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/PreviewAnimation_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/PreviewAnimation_32.png";
}

/// <summary>
/// Export writes a separate file. The tooltip notes that saving the document already stores
/// animations, so exporting is not needed to keep them.
/// </summary>
internal static class ExportAnimationAnimationCmd
{
    public static string GetCommandName() => "Export Animation";
    public static string GetToolTip() => "Export a separate animation file. Document saves already include animations.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ExportAnimation_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ExportAnimation_32.png";
}

/// <summary>
/// By its tooltip, Import loads the file into the animation currently selected in the scene.
/// </summary>
internal static class ImportAnimationAnimationCmd
{
    public static string GetCommandName() => "Import Animation";
    public static string GetToolTip() => "Import an animation file into the selected scene animation.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ImportAnimation_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ImportAnimation_32.png";
}

/// <summary>
/// Timeline only shows the timeline and its tools, while OpenAnimationsAnimationCmd's tooltip also
/// names the ribbon and the Animations panel.
/// </summary>
internal static class TimelineAnimationCmd
{
    public static string GetCommandName() => "Timeline";
    public static string GetToolTip() => "Show the animation timeline and tools.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/Timeline_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/Timeline_32.png";
}

/// <summary>
/// This is the counterpart of OpenAnimationsAnimationCmd; by its tooltip, closing returns to the
/// creation ribbon.
/// </summary>
internal static class CloseAnimationAnimationCmd
{
    public static string GetCommandName() => "Close Animation";
    public static string GetToolTip() => "Close the animation workspace and return to the creation ribbon.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CloseAnimation_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CloseAnimation_32.png";
}

/// <summary>
/// Show cameras preserves per-camera visibility, so cameras hidden one by one stay hidden. It
/// applies while the camera track is selected.
/// </summary>
internal static class ShowCamerasAnimationCmd
{
    public static string GetCommandName() => "Show cameras";
    public static string GetToolTip() => "Show scene camera graphics when the camera track is selected; preserve per-camera visibility.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowCameras_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowCameras_32.png";
}

/// <summary>
/// Show paths works on the selected track only, while ShowAllPathsAnimationCmd below covers every
/// visible object and camera path in the animation.
/// </summary>
internal static class ShowPathsAnimationCmd
{
    public static string GetCommandName() => "Show paths and keyframes";
    public static string GetToolTip() => "Show paths and keyframes for the selected track. Select a 3D keyframe to move it with the gizmo.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowPaths_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowPaths_32.png";
}

/// <summary>
/// Like Show cameras, this keeps individually hidden items hidden.
/// </summary>
internal static class ShowAllPathsAnimationCmd
{
    public static string GetCommandName() => "Show all paths and keyframes";
    public static string GetToolTip() => "Show all visible object and camera paths in this animation; preserve individually hidden items.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowAllPaths_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/ShowAllPaths_32.png";
}
