/*
 * Builds the menu entries for the animation features. Each property hands
 * AnimationCommandUI.Create a key string, a display name, a tooltip and two icon references, and
 * returns the UiCommand it produces. The name, the tooltip and in most cases both icons come from
 * static methods on one matching command class, so the text and images live with that class and
 * this one only wires them together. Every property is expression-bodied, so its getter calls
 * Create again on each read and nothing is cached here. Whether repeated reads give the same
 * object is up to Create. No state is shared, and the properties can be read in any order.
 */
using Teltazo.AvaloniaUI;
using Teltazo.Cyborg3D.Animation;

namespace Teltazo.PelsaVia.Animation
{
    ////////////////////////////////////////////////////////
    // These classes are used to create the commands
    // with a menu command name and UI information specific
    // to the command.

    internal static class UIAnimationCommands
    {
        /// <summary>
        /// The argument order used by every property is: a key literal that repeats the property
        /// name, then the command name, the tooltip, the 24 resource and the 32 resource. Swapping
        /// the last two would put each icon in the other size's slot. Here all four values come
        /// from ExplodeAnimationCmd.
        /// </summary>
        internal static UiCommand Explode => AnimationCommandUI.Create("Explode", ExplodeAnimationCmd.GetCommandName(), 
            ExplodeAnimationCmd.GetToolTip(), ExplodeAnimationCmd.GetURI24Resource(), ExplodeAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The name and tooltip come from EditTrackAnimationCmd, but the icons come from
        /// AnimationPropertyIcons. Small goes in the slot that other properties fill from
        /// GetURI24Resource, and Large goes in the GetURI32Resource slot.
        /// </summary>
        internal static UiCommand EditTrack => AnimationCommandUI.Create("EditTrack", EditTrackAnimationCmd.GetCommandName(),
            EditTrackAnimationCmd.GetToolTip(), AnimationPropertyIcons.Small, AnimationPropertyIcons.Large);
        /// <summary>
        /// Uses the same two AnimationPropertyIcons values as EditTrack and EditKeyframe, so
        /// changing those icons changes all three entries at once. The text still comes from
        /// EditSegmentAnimationCmd.
        /// </summary>
        internal static UiCommand EditSegment => AnimationCommandUI.Create("EditSegment", EditSegmentAnimationCmd.GetCommandName(),
            EditSegmentAnimationCmd.GetToolTip(), AnimationPropertyIcons.Small, AnimationPropertyIcons.Large);
        /// <summary>
        /// The last of the three entries that share AnimationPropertyIcons; its text comes from
        /// EditKeyframeAnimationCmd alone. To give it its own images, replace the two icon
        /// arguments with the class's resource getters, as the neighbouring entries do.
        /// </summary>
        internal static UiCommand EditKeyframe => AnimationCommandUI.Create("EditKeyframe", EditKeyframeAnimationCmd.GetCommandName(),
            EditKeyframeAnimationCmd.GetToolTip(), AnimationPropertyIcons.Small, AnimationPropertyIcons.Large);
        /// <summary>
        /// Returns to the usual pattern, with name, tooltip and both icon sizes all read from
        /// StringObjectMovementAnimationCmd.
        /// </summary>
        internal static UiCommand StringObjectMovement => AnimationCommandUI.Create("StringObjectMovement", StringObjectMovementAnimationCmd.GetCommandName(), 
            StringObjectMovementAnimationCmd.GetToolTip(), StringObjectMovementAnimationCmd.GetURI24Resource(), StringObjectMovementAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The arguments are split across lines only for layout; the call is the same five-argument
        /// Create with every value taken from OpenAnimationsAnimationCmd.
        /// </summary>
        internal static UiCommand OpenAnimations => AnimationCommandUI.Create("OpenAnimations", OpenAnimationsAnimationCmd.GetCommandName(),
                                                                                               OpenAnimationsAnimationCmd.GetToolTip(), 
                                                                                               OpenAnimationsAnimationCmd.GetURI24Resource(), 
                                                                                               OpenAnimationsAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The source class is NewAnimationCommand rather than one ending in AnimationCmd. It still
        /// supplies all four values through the same four static getters, so it follows the same
        /// pattern.
        /// </summary>
        internal static UiCommand NewAnimation => AnimationCommandUI.Create("NewAnimation", NewAnimationCommand.GetCommandName(),
                                                                                       NewAnimationCommand.GetToolTip(), 
                                                                                       NewAnimationCommand.GetURI24Resource(), 
                                                                                       NewAnimationCommand.GetURI32Resource());
        /// <summary>
        /// The name, tooltip and icons come from RenameAnimationAnimationCmd, whose name repeats
        /// "Animation" twice. The key literal stays "RenameAnimation".
        /// </summary>
        internal static UiCommand RenameAnimation => AnimationCommandUI.Create("RenameAnimation", RenameAnimationAnimationCmd.GetCommandName(),
                                                                                           RenameAnimationAnimationCmd.GetToolTip(), 
                                                                                           RenameAnimationAnimationCmd.GetURI24Resource(), 
                                                                                           RenameAnimationAnimationCmd.GetURI32Resource());

        // Camera
        internal static UiCommand CreateCamera        => AnimationCommandUI.Create("CreateCamera", CreateCameraCommand.GetCommandName(),
                                                         CreateCameraCommand.GetToolTip(), CreateCameraCommand.GetURI24Resource(), CreateCameraCommand.GetURI32Resource());
        /// <summary>
        /// Reads from CreateAnotherCameraAnimationCmd, a class separate from CreateCameraCommand
        /// used by the entry just above. The two menu items can therefore carry different text and
        /// icons even though their keys share a prefix.
        /// </summary>
        internal static UiCommand CreateAnotherCamera => AnimationCommandUI.Create("CreateAnotherCamera", CreateAnotherCameraAnimationCmd.GetCommandName(),
                                                         CreateAnotherCameraAnimationCmd.GetToolTip(), CreateAnotherCameraAnimationCmd.GetURI24Resource(), CreateAnotherCameraAnimationCmd.GetURI32Resource());
        /// <summary>
        /// From here to CancelCameraDefinition, each camera entry pairs its key with the command
        /// class of the same stem plus AnimationCmd. EditCamera reads everything from
        /// EditCameraAnimationCmd.
        /// </summary>
        internal static UiCommand EditCamera          => AnimationCommandUI.Create("EditCamera", EditCameraAnimationCmd.GetCommandName(),
                                                         EditCameraAnimationCmd.GetToolTip(), EditCameraAnimationCmd.GetURI24Resource(), EditCameraAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The key "ShowCamera" is distinct from the "ShowCameras" key further down, and the two
        /// read from different classes (ShowCameraAnimationCmd and ShowCamerasAnimationCmd). Keep
        /// the singular and plural apart when editing either.
        /// </summary>
        internal static UiCommand ShowCamera          => AnimationCommandUI.Create("ShowCamera", ShowCameraAnimationCmd.GetCommandName(),
                                                         ShowCameraAnimationCmd.GetToolTip(), ShowCameraAnimationCmd.GetURI24Resource(), ShowCameraAnimationCmd.GetURI32Resource());
        /// <summary>
        /// All four values come from CopyCameraAnimationCmd; nothing here links it to CopyMotion,
        /// which has its own class.
        /// </summary>
        internal static UiCommand CopyCamera          => AnimationCommandUI.Create("CopyCamera", CopyCameraAnimationCmd.GetCommandName(),
                                                         CopyCameraAnimationCmd.GetToolTip(), CopyCameraAnimationCmd.GetURI24Resource(), CopyCameraAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Text and icons come from DeleteCameraAnimationCmd, separate from DeleteCameraKeyframe,
        /// DeleteTrack and the other delete entries below.
        /// </summary>
        internal static UiCommand DeleteCamera        => AnimationCommandUI.Create("DeleteCamera", DeleteCameraAnimationCmd.GetCommandName(),
                                                         DeleteCameraAnimationCmd.GetToolTip(), DeleteCameraAnimationCmd.GetURI24Resource(), DeleteCameraAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Uses UndoCameraAnimationCmd, not the UndoAnimationCmd behind the general Undo entry. The
        /// two menu items get their names, tips and icons independently.
        /// </summary>
        internal static UiCommand UndoCamera         => AnimationCommandUI.Create("UndoCamera", UndoCameraAnimationCmd.GetCommandName(),
                                                         UndoCameraAnimationCmd.GetToolTip(), UndoCameraAnimationCmd.GetURI24Resource(), UndoCameraAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Mirrors UndoCamera. RedoCameraAnimationCmd is a different class from RedoAnimationCmd,
        /// which backs the general Redo entry near the end.
        /// </summary>
        internal static UiCommand RedoCamera         => AnimationCommandUI.Create("RedoCamera", RedoCameraAnimationCmd.GetCommandName(),
                                                         RedoCameraAnimationCmd.GetToolTip(), RedoCameraAnimationCmd.GetURI24Resource(), RedoCameraAnimationCmd.GetURI32Resource());
        /// <summary>
        /// All four values come from SetInitialCameraAnimationCmd.
        /// </summary>
        internal static UiCommand SetInitialCamera    => AnimationCommandUI.Create("SetInitialCamera", SetInitialCameraAnimationCmd.GetCommandName(),
                                                         SetInitialCameraAnimationCmd.GetToolTip(), SetInitialCameraAnimationCmd.GetURI24Resource(), SetInitialCameraAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from SetCameraKeyframeAnimationCmd. The similarly named InsertKeyframe,
        /// AddScalarKey and KeyframeSavedView entries each read from their own classes.
        /// </summary>
        internal static UiCommand SetCameraKeyframe   => AnimationCommandUI.Create("SetCameraKeyframe", SetCameraKeyframeAnimationCmd.GetCommandName(),
                                                         SetCameraKeyframeAnimationCmd.GetToolTip(), SetCameraKeyframeAnimationCmd.GetURI24Resource(), SetCameraKeyframeAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Name, tooltip and icons come from DiscardCameraDraftAnimationCmd.
        /// </summary>
        internal static UiCommand DiscardCameraDraft  => AnimationCommandUI.Create("DiscardCameraDraft", DiscardCameraDraftAnimationCmd.GetCommandName(),
                                                         DiscardCameraDraftAnimationCmd.GetToolTip(), DiscardCameraDraftAnimationCmd.GetURI24Resource(), DiscardCameraDraftAnimationCmd.GetURI32Resource());
        /// <summary>
        /// InspectCameraPath and ReturnFromInspection on the next entry come from two separate
        /// classes. Each can be changed without touching the other.
        /// </summary>
        internal static UiCommand InspectCameraPath   => AnimationCommandUI.Create("InspectCameraPath", InspectCameraPathAnimationCmd.GetCommandName(),
                                                         InspectCameraPathAnimationCmd.GetToolTip(), InspectCameraPathAnimationCmd.GetURI24Resource(), InspectCameraPathAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The missing space before the arrow is layout only; the expression is the same Create
        /// call fed by ReturnFromInspectionAnimationCmd.
        /// </summary>
        internal static UiCommand ReturnFromInspection=> AnimationCommandUI.Create("ReturnFromInspection", ReturnFromInspectionAnimationCmd.GetCommandName(),
                                                         ReturnFromInspectionAnimationCmd.GetToolTip(), ReturnFromInspectionAnimationCmd.GetURI24Resource(), ReturnFromInspectionAnimationCmd.GetURI32Resource());
        /// <summary>
        /// EditCameraPoints and FinishCameraPoints, like the inspection pair above, read from
        /// separate classes of matching stems.
        /// </summary>
        internal static UiCommand EditCameraPoints    => AnimationCommandUI.Create("EditCameraPoints", EditCameraPointsAnimationCmd.GetCommandName(),
                                                         EditCameraPointsAnimationCmd.GetToolTip(), EditCameraPointsAnimationCmd.GetURI24Resource(), EditCameraPointsAnimationCmd.GetURI32Resource());
        /// <summary>
        /// All four values come from FinishCameraPointsAnimationCmd.
        /// </summary>
        internal static UiCommand FinishCameraPoints  => AnimationCommandUI.Create("FinishCameraPoints", FinishCameraPointsAnimationCmd.GetCommandName(),
                                                         FinishCameraPointsAnimationCmd.GetToolTip(), FinishCameraPointsAnimationCmd.GetURI24Resource(), FinishCameraPointsAnimationCmd.GetURI32Resource());
        /// <summary>
        /// ShowKeyframeView and ReplaceKeyframeView on the next entry are separate keys backed by
        /// separate classes.
        /// </summary>
        internal static UiCommand ShowKeyframeView    => AnimationCommandUI.Create("ShowKeyframeView", ShowKeyframeViewAnimationCmd.GetCommandName(),
                                                         ShowKeyframeViewAnimationCmd.GetToolTip(), ShowKeyframeViewAnimationCmd.GetURI24Resource(), ShowKeyframeViewAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads everything from ReplaceKeyframeViewAnimationCmd.
        /// </summary>
        internal static UiCommand ReplaceKeyframeView => AnimationCommandUI.Create("ReplaceKeyframeView", ReplaceKeyframeViewAnimationCmd.GetCommandName(),
                                                         ReplaceKeyframeViewAnimationCmd.GetToolTip(), ReplaceKeyframeViewAnimationCmd.GetURI24Resource(), ReplaceKeyframeViewAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Backed by DeleteCameraKeyframeAnimationCmd. Its key differs from DeleteCamera, so the
        /// two stay separate entries.
        /// </summary>
        internal static UiCommand DeleteCameraKeyframe=> AnimationCommandUI.Create("DeleteCameraKeyframe", DeleteCameraKeyframeAnimationCmd.GetCommandName(),
                                                         DeleteCameraKeyframeAnimationCmd.GetToolTip(), DeleteCameraKeyframeAnimationCmd.GetURI24Resource(), DeleteCameraKeyframeAnimationCmd.GetURI32Resource());
        /// <summary>
        /// DefineCamera, SaveCamera, SaveCameraView and CancelCameraDefinition each read from their
        /// own command class; none shares icons with another.
        /// </summary>
        internal static UiCommand DefineCamera        => AnimationCommandUI.Create("DefineCamera", DefineCameraAnimationCmd.GetCommandName(),
                                                         DefineCameraAnimationCmd.GetToolTip(), DefineCameraAnimationCmd.GetURI24Resource(), DefineCameraAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The key "SaveCamera" and its class SaveCameraAnimationCmd are distinct from
        /// SaveCameraView and from SaveView in the next group.
        /// </summary>
        internal static UiCommand SaveCamera          => AnimationCommandUI.Create("SaveCamera", SaveCameraAnimationCmd.GetCommandName(),
                                                         SaveCameraAnimationCmd.GetToolTip(), SaveCameraAnimationCmd.GetURI24Resource(), SaveCameraAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from SaveCameraViewAnimationCmd, a different class from SaveViewAnimationCmd below
        /// despite the overlapping names.
        /// </summary>
        internal static UiCommand SaveCameraView      => AnimationCommandUI.Create("SaveCameraView", SaveCameraViewAnimationCmd.GetCommandName(),
                                                         SaveCameraViewAnimationCmd.GetToolTip(), SaveCameraViewAnimationCmd.GetURI24Resource(), SaveCameraViewAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The last entry under the camera heading; all four values come from
        /// CancelCameraDefinitionAnimationCmd.
        /// </summary>
        internal static UiCommand CancelCameraDefinition => AnimationCommandUI.Create("CancelCameraDefinition", CancelCameraDefinitionAnimationCmd.GetCommandName(),
                                                         CancelCameraDefinitionAnimationCmd.GetToolTip(), CancelCameraDefinitionAnimationCmd.GetURI24Resource(), CancelCameraDefinitionAnimationCmd.GetURI32Resource());
        // Camera view
        internal static UiCommand SaveView       => AnimationCommandUI.Create("SaveView", SaveViewAnimationCmd.GetCommandName(),
                                                         SaveViewAnimationCmd.GetToolTip(), SaveViewAnimationCmd.GetURI24Resource(), SaveViewAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Each saved-view entry pairs its key with the class of the same stem plus AnimationCmd.
        /// Here that class is ShowSavedViewAnimationCmd.
        /// </summary>
        internal static UiCommand ShowSavedView  => AnimationCommandUI.Create("ShowSavedView", ShowSavedViewAnimationCmd.GetCommandName(),
                                                         ShowSavedViewAnimationCmd.GetToolTip(), ShowSavedViewAnimationCmd.GetURI24Resource(), ShowSavedViewAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Text and icons come from UpdateSavedViewAnimationCmd.
        /// </summary>
        internal static UiCommand UpdateSavedView=> AnimationCommandUI.Create("UpdateSavedView", UpdateSavedViewAnimationCmd.GetCommandName(),
                                                         UpdateSavedViewAnimationCmd.GetToolTip(), UpdateSavedViewAnimationCmd.GetURI24Resource(), UpdateSavedViewAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from AddViewToSequenceAnimationCmd, with the usual argument order.
        /// </summary>
        internal static UiCommand AddViewToSequence=>AnimationCommandUI.Create("AddViewToSequence", AddViewToSequenceAnimationCmd.GetCommandName(),
                                                         AddViewToSequenceAnimationCmd.GetToolTip(), AddViewToSequenceAnimationCmd.GetURI24Resource(), AddViewToSequenceAnimationCmd.GetURI32Resource());
        /// <summary>
        /// All four values come from UseViewAtPlayheadAnimationCmd.
        /// </summary>
        internal static UiCommand UseViewAtPlayhead=>AnimationCommandUI.Create("UseViewAtPlayhead", UseViewAtPlayheadAnimationCmd.GetCommandName(),
                                                         UseViewAtPlayheadAnimationCmd.GetToolTip(), UseViewAtPlayheadAnimationCmd.GetURI24Resource(), UseViewAtPlayheadAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from RenameSavedViewAnimationCmd, separate from RenameAnimationAnimationCmd used
        /// earlier.
        /// </summary>
        internal static UiCommand RenameSavedView=> AnimationCommandUI.Create("RenameSavedView", RenameSavedViewAnimationCmd.GetCommandName(),
                                                         RenameSavedViewAnimationCmd.GetToolTip(), RenameSavedViewAnimationCmd.GetURI24Resource(), RenameSavedViewAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from KeyframeSavedViewAnimationCmd.
        /// </summary>
        internal static UiCommand KeyframeSavedView=>AnimationCommandUI.Create("KeyframeSavedView", KeyframeSavedViewAnimationCmd.GetCommandName(),
                                                         KeyframeSavedViewAnimationCmd.GetToolTip(), KeyframeSavedViewAnimationCmd.GetURI24Resource(), KeyframeSavedViewAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from DeleteSavedViewAnimationCmd.
        /// </summary>
        internal static UiCommand DeleteSavedView=> AnimationCommandUI.Create("DeleteSavedView", DeleteSavedViewAnimationCmd.GetCommandName(),
                                                         DeleteSavedViewAnimationCmd.GetToolTip(), DeleteSavedViewAnimationCmd.GetURI24Resource(), DeleteSavedViewAnimationCmd.GetURI32Resource());

        /// <summary>
        /// ApplyUpVector, MoveEye and MoveTarget follow the saved-view group without a heading of
        /// their own. Each reads from its own class.
        /// </summary>
        internal static UiCommand ApplyUpVector=> AnimationCommandUI.Create("ApplyUpVector", ApplyUpVectorAnimationCmd.GetCommandName(),
                                                         ApplyUpVectorAnimationCmd.GetToolTip(), ApplyUpVectorAnimationCmd.GetURI24Resource(), ApplyUpVectorAnimationCmd.GetURI32Resource());
        /// <summary>
        /// All four values come from MoveEyeAnimationCmd.
        /// </summary>
        internal static UiCommand MoveEye         => AnimationCommandUI.Create("MoveEye", MoveEyeAnimationCmd.GetCommandName(),
                                                         MoveEyeAnimationCmd.GetToolTip(), MoveEyeAnimationCmd.GetURI24Resource(), MoveEyeAnimationCmd.GetURI32Resource());
        /// <summary>
        /// All four values come from MoveTargetAnimationCmd.
        /// </summary>
        internal static UiCommand MoveTarget      => AnimationCommandUI.Create("MoveTarget", MoveTargetAnimationCmd.GetCommandName(),
                                                         MoveTargetAnimationCmd.GetToolTip(), MoveTargetAnimationCmd.GetURI24Resource(), MoveTargetAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The key "AnimateObjects" does not match its class name: the values come from
        /// ObjectAnimationCommand. Search for that class, not for an AnimateObjects class, when
        /// changing this entry's text or icons.
        /// </summary>
        internal static UiCommand AnimateObjects => AnimationCommandUI.Create("AnimateObjects", ObjectAnimationCommand.GetCommandName(), 
                                                         ObjectAnimationCommand.GetToolTip(), ObjectAnimationCommand.GetURI24Resource(), ObjectAnimationCommand.GetURI32Resource());
        /// <summary>
        /// MirrorTrack, SpatialMirror and MirrorExplode read from three separate classes.
        /// </summary>
        internal static UiCommand MirrorTrack=> AnimationCommandUI.Create("MirrorTrack", MirrorTrackAnimationCmd.GetCommandName(), 
                                                         MirrorTrackAnimationCmd.GetToolTip(), MirrorTrackAnimationCmd.GetURI24Resource(), MirrorTrackAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from SpatialMirrorAnimationCmd.
        /// </summary>
        internal static UiCommand SpatialMirror=>AnimationCommandUI.Create("SpatialMirror", SpatialMirrorAnimationCmd.GetCommandName(), 
                                                         SpatialMirrorAnimationCmd.GetToolTip(), SpatialMirrorAnimationCmd.GetURI24Resource(), SpatialMirrorAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Like NewAnimation, the source class ends in Command rather than AnimationCmd:
        /// MirrorExplodeCommand supplies all four values.
        /// </summary>
        internal static UiCommand MirrorExplode=> AnimationCommandUI.Create("MirrorExplode", MirrorExplodeCommand.GetCommandName(), 
                                                         MirrorExplodeCommand.GetToolTip(), MirrorExplodeCommand.GetURI24Resource(), MirrorExplodeCommand.GetURI32Resource());
        /// <summary>
        /// AddMotion, CopyMotion and DeleteMotion each read from their own AnimationCmd class.
        /// </summary>
        internal static UiCommand AddMotion => AnimationCommandUI.Create("AddMotion", AddMotionAnimationCmd.GetCommandName(), 
                                                         AddMotionAnimationCmd.GetToolTip(), AddMotionAnimationCmd.GetURI24Resource(), AddMotionAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from CopyMotionAnimationCmd.
        /// </summary>
        internal static UiCommand CopyMotion       => AnimationCommandUI.Create("CopyMotion", CopyMotionAnimationCmd.GetCommandName(), 
                                                         CopyMotionAnimationCmd.GetToolTip(), CopyMotionAnimationCmd.GetURI24Resource(), CopyMotionAnimationCmd.GetURI32Resource());
        /// <summary>
        /// AddToTrack and AddSelectedObjects are separate keys with separate source classes.
        /// </summary>
        internal static UiCommand AddToTrack          => AnimationCommandUI.Create("AddToTrack", AddToTrackAnimationCmd.GetCommandName(), 
                                                         AddToTrackAnimationCmd.GetToolTip(), AddToTrackAnimationCmd.GetURI24Resource(), AddToTrackAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from AddSelectedObjectsAnimationCmd.
        /// </summary>
        internal static UiCommand AddSelectedObjects  => AnimationCommandUI.Create("AddSelectedObjects", AddSelectedObjectsAnimationCmd.GetCommandName(), 
                                                         AddSelectedObjectsAnimationCmd.GetToolTip(), AddSelectedObjectsAnimationCmd.GetURI24Resource(), AddSelectedObjectsAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from RemoveFromTrackAnimationCmd.
        /// </summary>
        internal static UiCommand RemoveFromTrack     => AnimationCommandUI.Create("RemoveFromTrack", RemoveFromTrackAnimationCmd.GetCommandName(), 
                                                         RemoveFromTrackAnimationCmd.GetToolTip(), RemoveFromTrackAnimationCmd.GetURI24Resource(), RemoveFromTrackAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from DeleteMotionAnimationCmd.
        /// </summary>
        internal static UiCommand DeleteMotion        => AnimationCommandUI.Create("DeleteMotion", DeleteMotionAnimationCmd.GetCommandName(), 
                                                         DeleteMotionAnimationCmd.GetToolTip(), DeleteMotionAnimationCmd.GetURI24Resource(), DeleteMotionAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from DeleteSelectionAnimationCmd, separate from HideSelection and InvertSelection
        /// further down.
        /// </summary>
        internal static UiCommand DeleteSelection     => AnimationCommandUI.Create("DeleteSelection", DeleteSelectionAnimationCmd.GetCommandName(), 
                                                         DeleteSelectionAnimationCmd.GetToolTip(), DeleteSelectionAnimationCmd.GetURI24Resource(), DeleteSelectionAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from EndEditingAnimationCmd.
        /// </summary>
        internal static UiCommand EndEditing          => AnimationCommandUI.Create("EndEditing", EndEditingAnimationCmd.GetCommandName(), 
                                                         EndEditingAnimationCmd.GetToolTip(), EndEditingAnimationCmd.GetURI24Resource(), EndEditingAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The four "All" track entries (EnableAllTracks, DisableAllTracks, HideAllTracks,
        /// ShowAllTracks) are distinct from the single-track entries that follow. Each is backed by
        /// a different class.
        /// </summary>
        internal static UiCommand EnableAllTracks     => AnimationCommandUI.Create("EnableAllTracks", EnableAllTracksAnimationCmd.GetCommandName(), 
                                                         EnableAllTracksAnimationCmd.GetToolTip(), EnableAllTracksAnimationCmd.GetURI24Resource(), EnableAllTracksAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from DisableAllTracksAnimationCmd.
        /// </summary>
        internal static UiCommand DisableAllTracks    => AnimationCommandUI.Create("DisableAllTracks", DisableAllTracksAnimationCmd.GetCommandName(), 
                                                         DisableAllTracksAnimationCmd.GetToolTip(), DisableAllTracksAnimationCmd.GetURI24Resource(), DisableAllTracksAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from HideAllTracksAnimationCmd.
        /// </summary>
        internal static UiCommand HideAllTracks       => AnimationCommandUI.Create("HideAllTracks", HideAllTracksAnimationCmd.GetCommandName(), 
                                                         HideAllTracksAnimationCmd.GetToolTip(), HideAllTracksAnimationCmd.GetURI24Resource(), HideAllTracksAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from ShowAllTracksAnimationCmd.
        /// </summary>
        internal static UiCommand ShowAllTracks       => AnimationCommandUI.Create("ShowAllTracks", ShowAllTracksAnimationCmd.GetCommandName(), 
                                                         ShowAllTracksAnimationCmd.GetToolTip(), ShowAllTracksAnimationCmd.GetURI24Resource(), ShowAllTracksAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The single-track entries from here to DeleteTrack each pair their key with a class of
        /// the same stem.
        /// </summary>
        internal static UiCommand EnableTrack         => AnimationCommandUI.Create("EnableTrack", EnableTrackAnimationCmd.GetCommandName(), 
                                                         EnableTrackAnimationCmd.GetToolTip(), EnableTrackAnimationCmd.GetURI24Resource(), EnableTrackAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from DisableTrackAnimationCmd.
        /// </summary>
        internal static UiCommand DisableTrack        => AnimationCommandUI.Create("DisableTrack", DisableTrackAnimationCmd.GetCommandName(), 
                                                         DisableTrackAnimationCmd.GetToolTip(), DisableTrackAnimationCmd.GetURI24Resource(), DisableTrackAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from IsolateTracksAnimationCmd.
        /// </summary>
        internal static UiCommand IsolateTracks       => AnimationCommandUI.Create("IsolateTracks", IsolateTracksAnimationCmd.GetCommandName(), 
                                                         IsolateTracksAnimationCmd.GetToolTip(), IsolateTracksAnimationCmd.GetURI24Resource(), IsolateTracksAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from HideTrackAnimationCmd.
        /// </summary>
        internal static UiCommand HideTrack           => AnimationCommandUI.Create("HideTrack", HideTrackAnimationCmd.GetCommandName(), 
                                                         HideTrackAnimationCmd.GetToolTip(), HideTrackAnimationCmd.GetURI24Resource(), HideTrackAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from ShowTrackAnimationCmd.
        /// </summary>
        internal static UiCommand ShowTrack          => AnimationCommandUI.Create("ShowTrack", ShowTrackAnimationCmd.GetCommandName(), 
                                                         ShowTrackAnimationCmd.GetToolTip(), ShowTrackAnimationCmd.GetURI24Resource(), ShowTrackAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from DeleteTrackAnimationCmd.
        /// </summary>
        internal static UiCommand DeleteTrack         => AnimationCommandUI.Create("DeleteTrack", DeleteTrackAnimationCmd.GetCommandName(), 
                                                         DeleteTrackAnimationCmd.GetToolTip(), DeleteTrackAnimationCmd.GetURI24Resource(), DeleteTrackAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from InsertKeyframeAnimationCmd.
        /// </summary>
        internal static UiCommand InsertKeyframe       => AnimationCommandUI.Create("InsertKeyframe", InsertKeyframeAnimationCmd.GetCommandName(), 
                                                         InsertKeyframeAnimationCmd.GetToolTip(), InsertKeyframeAnimationCmd.GetURI24Resource(), InsertKeyframeAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from ExtendTrackAnimationCmd.
        /// </summary>
        internal static UiCommand ExtendTrack         => AnimationCommandUI.Create("ExtendTrack", ExtendTrackAnimationCmd.GetCommandName(), 
                                                         ExtendTrackAnimationCmd.GetToolTip(), ExtendTrackAnimationCmd.GetURI24Resource(), ExtendTrackAnimationCmd.GetURI32Resource());
        /// <summary>
        /// PlayPause, Play, PlayBackward and Pause are four separate keys with four separate source
        /// classes. Their icons and tooltips are set independently, even where the names overlap.
        /// </summary>
        internal static UiCommand PlayPause           => AnimationCommandUI.Create("PlayPause", PlayPauseAnimationCmd.GetCommandName(), 
                                                         PlayPauseAnimationCmd.GetToolTip(), PlayPauseAnimationCmd.GetURI24Resource(), PlayPauseAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from PlayAnimationCmd.
        /// </summary>
        internal static UiCommand Play                => AnimationCommandUI.Create("Play", PlayAnimationCmd.GetCommandName(), 
                                                         PlayAnimationCmd.GetToolTip(), PlayAnimationCmd.GetURI24Resource(), PlayAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from PlayBackwardAnimationCmd.
        /// </summary>
        internal static UiCommand PlayBackward        => AnimationCommandUI.Create("PlayBackward", PlayBackwardAnimationCmd.GetCommandName(), 
                                                         PlayBackwardAnimationCmd.GetToolTip(), PlayBackwardAnimationCmd.GetURI24Resource(), PlayBackwardAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from PauseAnimationCmd.
        /// </summary>
        internal static UiCommand Pause               => AnimationCommandUI.Create("Pause", PauseAnimationCmd.GetCommandName(), 
                                                         PauseAnimationCmd.GetToolTip(), PauseAnimationCmd.GetURI24Resource(), PauseAnimationCmd.GetURI32Resource());
        /// <summary>
        /// GoToStart, GoToEnd, PreviousFrame and NextFrame each read from their own class.
        /// </summary>
        internal static UiCommand GoToStart           => AnimationCommandUI.Create("GoToStart", GoToStartAnimationCmd.GetCommandName(), 
                                                         GoToStartAnimationCmd.GetToolTip(), GoToStartAnimationCmd.GetURI24Resource(), GoToStartAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from GoToEndAnimationCmd.
        /// </summary>
        internal static UiCommand GoToEnd             => AnimationCommandUI.Create("GoToEnd", GoToEndAnimationCmd.GetCommandName(), 
                                                         GoToEndAnimationCmd.GetToolTip(), GoToEndAnimationCmd.GetURI24Resource(), GoToEndAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from PreviousFrameAnimationCmd.
        /// </summary>
        internal static UiCommand PreviousFrame       => AnimationCommandUI.Create("PreviousFrame", PreviousFrameAnimationCmd.GetCommandName(), 
                                                         PreviousFrameAnimationCmd.GetToolTip(), PreviousFrameAnimationCmd.GetURI24Resource(), PreviousFrameAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from NextFrameAnimationCmd.
        /// </summary>
        internal static UiCommand NextFrame           => AnimationCommandUI.Create("NextFrame", NextFrameAnimationCmd.GetCommandName(), 
                                                         NextFrameAnimationCmd.GetToolTip(), NextFrameAnimationCmd.GetURI24Resource(), NextFrameAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The general Undo entry uses UndoAnimationCmd; UndoCamera above uses a separate class.
        /// </summary>
        internal static UiCommand Undo                => AnimationCommandUI.Create("Undo", UndoAnimationCmd.GetCommandName(), 
                                                        UndoAnimationCmd.GetToolTip(), UndoAnimationCmd.GetURI24Resource(), UndoAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from RedoAnimationCmd, separate from RedoCameraAnimationCmd.
        /// </summary>
        internal static UiCommand Redo                => AnimationCommandUI.Create("Redo", RedoAnimationCmd.GetCommandName(), 
                                                         RedoAnimationCmd.GetToolTip(), RedoAnimationCmd.GetURI24Resource(), RedoAnimationCmd.GetURI32Resource());
        /// <summary>
        /// FitTimeline, ZoomIn and ZoomOut each read from their own class.
        /// </summary>
        internal static UiCommand FitTimeline         => AnimationCommandUI.Create("FitTimeline", FitTimelineAnimationCmd.GetCommandName(), 
                                                         FitTimelineAnimationCmd.GetToolTip(), FitTimelineAnimationCmd.GetURI24Resource(), FitTimelineAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from ZoomInAnimationCmd.
        /// </summary>
        internal static UiCommand ZoomIn              => AnimationCommandUI.Create("ZoomIn", ZoomInAnimationCmd.GetCommandName(), 
                                                         ZoomInAnimationCmd.GetToolTip(), ZoomInAnimationCmd.GetURI24Resource(), ZoomInAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from ZoomOutAnimationCmd.
        /// </summary>
        internal static UiCommand ZoomOut             => AnimationCommandUI.Create("ZoomOut", ZoomOutAnimationCmd.GetCommandName(), 
                                                         ZoomOutAnimationCmd.GetToolTip(), ZoomOutAnimationCmd.GetURI24Resource(), ZoomOutAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The key "FCurves" reads from FCurvesAnimationCmd; AddFCurve near the end uses a
        /// different class.
        /// </summary>
        internal static UiCommand FCurves             => AnimationCommandUI.Create("FCurves", FCurvesAnimationCmd.GetCommandName(), 
                                                         FCurvesAnimationCmd.GetToolTip(), FCurvesAnimationCmd.GetURI24Resource(), FCurvesAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from RenderAnimationAnimationCmd.
        /// </summary>
        internal static UiCommand RenderAnimation     => AnimationCommandUI.Create("RenderAnimation", RenderAnimationAnimationCmd.GetCommandName(), 
                                                         RenderAnimationAnimationCmd.GetToolTip(), RenderAnimationAnimationCmd.GetURI24Resource(), RenderAnimationAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from PreviewAnimationAnimationCmd, separate from PreviewOnScrub further down.
        /// </summary>
        internal static UiCommand PreviewAnimation    => AnimationCommandUI.Create("PreviewAnimation", PreviewAnimationAnimationCmd.GetCommandName(), 
                                                         PreviewAnimationAnimationCmd.GetToolTip(), PreviewAnimationAnimationCmd.GetURI24Resource(), PreviewAnimationAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The key "Turntable" does not match its class name: all four values come from
        /// TurntableTrackAnimationCmd.
        /// </summary>
        internal static UiCommand Turntable           => AnimationCommandUI.Create("Turntable", TurntableTrackAnimationCmd.GetCommandName(), 
                                                         TurntableTrackAnimationCmd.GetToolTip(), TurntableTrackAnimationCmd.GetURI24Resource(), TurntableTrackAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from RotateObjectAnimationCmd.
        /// </summary>
        internal static UiCommand RotateObject        => AnimationCommandUI.Create("RotateObject", RotateObjectAnimationCmd.GetCommandName(), 
                                                         RotateObjectAnimationCmd.GetToolTip(), RotateObjectAnimationCmd.GetURI24Resource(), RotateObjectAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from WalkAroundAnimationCmd.
        /// </summary>
        internal static UiCommand WalkAround          => AnimationCommandUI.Create("WalkAround", WalkAroundAnimationCmd.GetCommandName(), 
                                                         WalkAroundAnimationCmd.GetToolTip(), WalkAroundAnimationCmd.GetURI24Resource(), WalkAroundAnimationCmd.GetURI32Resource());
        /// <summary>
        /// ExportAnimation and ImportAnimation read from two separate classes.
        /// </summary>
        internal static UiCommand ExportAnimation     => AnimationCommandUI.Create("ExportAnimation", ExportAnimationAnimationCmd.GetCommandName(), 
                                                         ExportAnimationAnimationCmd.GetToolTip(), ExportAnimationAnimationCmd.GetURI24Resource(), ExportAnimationAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from ImportAnimationAnimationCmd.
        /// </summary>
        internal static UiCommand ImportAnimation     => AnimationCommandUI.Create("ImportAnimation", ImportAnimationAnimationCmd.GetCommandName(), 
                                                         ImportAnimationAnimationCmd.GetToolTip(), ImportAnimationAnimationCmd.GetURI24Resource(), ImportAnimationAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from TimelineAnimationCmd; FitTimeline above has its own class.
        /// </summary>
        internal static UiCommand Timeline            => AnimationCommandUI.Create("Timeline", TimelineAnimationCmd.GetCommandName(), 
                                                         TimelineAnimationCmd.GetToolTip(), TimelineAnimationCmd.GetURI24Resource(), TimelineAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from CloseAnimationAnimationCmd.
        /// </summary>
        internal static UiCommand CloseAnimation      => AnimationCommandUI.Create("CloseAnimation", CloseAnimationAnimationCmd.GetCommandName(), 
                                                         CloseAnimationAnimationCmd.GetToolTip(), CloseAnimationAnimationCmd.GetURI24Resource(), CloseAnimationAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The plural key "ShowCameras" reads from ShowCamerasAnimationCmd, not the
        /// ShowCameraAnimationCmd behind ShowCamera.
        /// </summary>
        internal static UiCommand ShowCameras         => AnimationCommandUI.Create("ShowCameras", ShowCamerasAnimationCmd.GetCommandName(), 
                                                         ShowCamerasAnimationCmd.GetToolTip(), ShowCamerasAnimationCmd.GetURI24Resource(), ShowCamerasAnimationCmd.GetURI32Resource());
        /// <summary>
        /// ShowPaths and ShowAllPaths are separate keys backed by separate classes.
        /// </summary>
        internal static UiCommand ShowPaths           => AnimationCommandUI.Create("ShowPaths", ShowPathsAnimationCmd.GetCommandName(), 
                                                         ShowPathsAnimationCmd.GetToolTip(), ShowPathsAnimationCmd.GetURI24Resource(), ShowPathsAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from ShowAllPathsAnimationCmd.
        /// </summary>
        internal static UiCommand ShowAllPaths        => AnimationCommandUI.Create("ShowAllPaths", ShowAllPathsAnimationCmd.GetCommandName(), 
                                                         ShowAllPathsAnimationCmd.GetToolTip(), ShowAllPathsAnimationCmd.GetURI24Resource(), ShowAllPathsAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from FollowCameraAnimationCmd.
        /// </summary>
        internal static UiCommand FollowCamera        => AnimationCommandUI.Create("FollowCamera", FollowCameraAnimationCmd.GetCommandName(), 
                                                         FollowCameraAnimationCmd.GetToolTip(), FollowCameraAnimationCmd.GetURI24Resource(), FollowCameraAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from MoveObjectsAnimationCmd.
        /// </summary>
        internal static UiCommand MoveObjects         => AnimationCommandUI.Create("MoveObjects", MoveObjectsAnimationCmd.GetCommandName(), 
                                                         MoveObjectsAnimationCmd.GetToolTip(), MoveObjectsAnimationCmd.GetURI24Resource(), MoveObjectsAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from PreviewOnScrubAnimationCmd.
        /// </summary>
        internal static UiCommand PreviewOnScrub      => AnimationCommandUI.Create("PreviewOnScrub", PreviewOnScrubAnimationCmd.GetCommandName(), 
                                                         PreviewOnScrubAnimationCmd.GetToolTip(), PreviewOnScrubAnimationCmd.GetURI24Resource(), PreviewOnScrubAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from LoopAnimationCmd.
        /// </summary>
        internal static UiCommand Loop                => AnimationCommandUI.Create("Loop", LoopAnimationCmd.GetCommandName(), 
                                                         LoopAnimationCmd.GetToolTip(), LoopAnimationCmd.GetURI24Resource(), LoopAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from SnapAnimationCmd.
        /// </summary>
        internal static UiCommand Snap                => AnimationCommandUI.Create("Snap", SnapAnimationCmd.GetCommandName(), 
                                                         SnapAnimationCmd.GetToolTip(), SnapAnimationCmd.GetURI24Resource(), SnapAnimationCmd.GetURI32Resource());
        /// <summary>
        /// MakeNurbs, MakeBezier and ResetHandles each read from their own class.
        /// </summary>
        internal static UiCommand MakeNurbs           => AnimationCommandUI.Create("MakeNurbs", MakeNurbsAnimationCmd.GetCommandName(), 
                                                         MakeNurbsAnimationCmd.GetToolTip(), MakeNurbsAnimationCmd.GetURI24Resource(), MakeNurbsAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from MakeBezierAnimationCmd.
        /// </summary>
        internal static UiCommand MakeBezier          => AnimationCommandUI.Create("MakeBezier", MakeBezierAnimationCmd.GetCommandName(), 
                                                         MakeBezierAnimationCmd.GetToolTip(), MakeBezierAnimationCmd.GetURI24Resource(), MakeBezierAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from ResetHandlesAnimationCmd.
        /// </summary>
        internal static UiCommand ResetHandles        => AnimationCommandUI.Create("ResetHandles", ResetHandlesAnimationCmd.GetCommandName(), 
                                                         ResetHandlesAnimationCmd.GetToolTip(), ResetHandlesAnimationCmd.GetURI24Resource(), ResetHandlesAnimationCmd.GetURI32Resource());

        /// <summary>
        /// The filter entries from here to FilterObjects each pair their key with a class of the
        /// same stem.
        /// </summary>
        internal static UiCommand FilterTracks        => AnimationCommandUI.Create("FilterTracks", FilterTracksAnimationCmd.GetCommandName(), 
                                                         FilterTracksAnimationCmd.GetToolTip(), FilterTracksAnimationCmd.GetURI24Resource(), FilterTracksAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from FilterChannelsAnimationCmd.
        /// </summary>
        internal static UiCommand FilterChannels      => AnimationCommandUI.Create("FilterChannels", FilterChannelsAnimationCmd.GetCommandName(), 
                                                         FilterChannelsAnimationCmd.GetToolTip(), FilterChannelsAnimationCmd.GetURI24Resource(), FilterChannelsAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from FilterKeyframesAnimationCmd.
        /// </summary>
        internal static UiCommand FilterKeyframes     => AnimationCommandUI.Create("FilterKeyframes", FilterKeyframesAnimationCmd.GetCommandName(), 
                                                         FilterKeyframesAnimationCmd.GetToolTip(), FilterKeyframesAnimationCmd.GetURI24Resource(), FilterKeyframesAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from FilterSegmentsAnimationCmd.
        /// </summary>
        internal static UiCommand FilterSegments     => AnimationCommandUI.Create("FilterSegments", FilterSegmentsAnimationCmd.GetCommandName(), 
                                                         FilterSegmentsAnimationCmd.GetToolTip(), FilterSegmentsAnimationCmd.GetURI24Resource(), FilterSegmentsAnimationCmd.GetURI32Resource());
        
        /// <summary>
        /// Reads from FilterAllAnimationCmd.
        /// </summary>
        internal static UiCommand FilterAll          => AnimationCommandUI.Create("FilterAll", FilterAllAnimationCmd.GetCommandName(), 
                                                         FilterAllAnimationCmd.GetToolTip(), FilterAllAnimationCmd.GetURI24Resource(), FilterAllAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from FilterObjectsAnimationCmd.
        /// </summary>
        internal static UiCommand FilterObjects       => AnimationCommandUI.Create("FilterObjects", FilterObjectsAnimationCmd.GetCommandName(), 
                                                         FilterObjectsAnimationCmd.GetToolTip(), FilterObjectsAnimationCmd.GetURI24Resource(), FilterObjectsAnimationCmd.GetURI32Resource());

        /// <summary>
        /// SelectAll, InvertSelection, HideSelection and ShowAllItems each read from their own
        /// class.
        /// </summary>
        internal static UiCommand SelectAll           => AnimationCommandUI.Create("SelectAll", SelectAllAnimationCmd.GetCommandName(), 
                                                         SelectAllAnimationCmd.GetToolTip(), SelectAllAnimationCmd.GetURI24Resource(), SelectAllAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from InvertSelectionAnimationCmd.
        /// </summary>
        internal static UiCommand InvertSelection     => AnimationCommandUI.Create("InvertSelection", InvertSelectionAnimationCmd.GetCommandName(), 
                                                         InvertSelectionAnimationCmd.GetToolTip(), InvertSelectionAnimationCmd.GetURI24Resource(), InvertSelectionAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from HideSelectionAnimationCmd.
        /// </summary>
        internal static UiCommand HideSelection       => AnimationCommandUI.Create("HideSelection", HideSelectionAnimationCmd.GetCommandName(), 
                                                         HideSelectionAnimationCmd.GetToolTip(), HideSelectionAnimationCmd.GetURI24Resource(), HideSelectionAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from ShowAllItemsAnimationCmd.
        /// </summary>
        internal static UiCommand ShowAllItems        => AnimationCommandUI.Create("ShowAllItems", ShowAllItemsAnimationCmd.GetCommandName(), 
                                                         ShowAllItemsAnimationCmd.GetToolTip(), ShowAllItemsAnimationCmd.GetURI24Resource(), ShowAllItemsAnimationCmd.GetURI32Resource());

        /// <summary>
        /// ApplyDuration and ScaleDuration read from two separate classes.
        /// </summary>
        internal static UiCommand ApplyDuration       => AnimationCommandUI.Create("ApplyDuration", ApplyDurationAnimationCmd.GetCommandName(), 
                                                         ApplyDurationAnimationCmd.GetToolTip(), ApplyDurationAnimationCmd.GetURI24Resource(), ApplyDurationAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from ScaleDurationAnimationCmd.
        /// </summary>
        internal static UiCommand ScaleDuration       => AnimationCommandUI.Create("ScaleDuration", ScaleDurationAnimationCmd.GetCommandName(), 
                                                         ScaleDurationAnimationCmd.GetToolTip(), ScaleDurationAnimationCmd.GetURI24Resource(), ScaleDurationAnimationCmd.GetURI32Resource());
        /// <summary>
        /// Reads from AddFCurveAnimationCmd.
        /// </summary>
        internal static UiCommand AddFCurve           => AnimationCommandUI.Create("AddFCurve", AddFCurveAnimationCmd.GetCommandName(), 
                                                         AddFCurveAnimationCmd.GetToolTip(), AddFCurveAnimationCmd.GetURI24Resource(), AddFCurveAnimationCmd.GetURI32Resource());
        /// <summary>
        /// AddScalarKey and DeleteScalarKey read from two separate classes.
        /// </summary>
        internal static UiCommand AddScalarKey        => AnimationCommandUI.Create("AddScalarKey", AddScalarKeyAnimationCmd.GetCommandName(), 
                                                         AddScalarKeyAnimationCmd.GetToolTip(), AddScalarKeyAnimationCmd.GetURI24Resource(), AddScalarKeyAnimationCmd.GetURI32Resource());
        /// <summary>
        /// The last entry follows the same five-argument pattern, with all four values read from
        /// DeleteScalarKeyAnimationCmd.
        /// </summary>
        internal static UiCommand DeleteScalarKey     => AnimationCommandUI.Create("DeleteScalarKey", DeleteScalarKeyAnimationCmd.GetCommandName(), 
                                                         DeleteScalarKeyAnimationCmd.GetToolTip(), DeleteScalarKeyAnimationCmd.GetURI24Resource(), DeleteScalarKeyAnimationCmd.GetURI32Resource());
    }
}
