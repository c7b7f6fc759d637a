/*
 * Editor commands for an animation sequence: hiding or isolating tracks, choosing a path
 * interpolation, clearing dragged path handles and inserting object keyframes. Each command class
 * has static name, tooltip and icon getters, a static CanExecute and a static Execute. Execute
 * runs CanExecute first and only then builds the command through its private constructor and hands
 * it to editor.ExecuteCommand. Commands that can be undone record what they need when they are
 * built. ExecuteInternal and UndoInternal then apply or reverse those recorded values.
 */
using System;
using System.IO;
using System.Linq;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.Cyborg3D.Animation;
namespace Teltazo.PelsaVia.Animation;

/// <summary>
/// Passes the base the same three flags that CanExecute passes to CanSet, so the check and the
/// command describe the same change.
/// </summary>
internal sealed class HideTrackAnimationCmd:TrackStateAnimationCommand {
 public static string GetCommandName(){return "Hide Track";}
 public static string GetToolTip(){return "Hide this track's timeline and viewport graphics without stopping playback.";}
 public static string GetURI24Resource(){return "avares://PowerSurfacingStudio/Resources/Animation/HideTrack_24.png";}
 public static string GetURI32Resource(){return "avares://PowerSurfacingStudio/Resources/Animation/HideTrack_32.png";}
 private HideTrackAnimationCmd(AnimationEditor editor,IwAnimationTrack[] tracks):
  base(editor,tracks,true,false,false) {}
 internal static bool CanExecute(AnimationEditor editor,IwAnimationTrack track)=>
  CanExecute(editor,new[] {track});
 internal static bool Execute(AnimationEditor editor,IwAnimationTrack track)=>
  Execute(editor,new[] {track});
 internal static bool CanExecute(AnimationEditor editor,IwAnimationTrack[] tracks)=>
  CanSet(editor,tracks,true,false,false);
 internal static bool Execute(AnimationEditor editor,IwAnimationTrack[] tracks)
 {
  // A null array becomes empty and duplicate tracks are removed. The check runs on that cleaned
  // list, and because of the short-circuit the command is never built when the check fails.
  IwAnimationTrack[] targets=tracks?.Distinct().ToArray()??Array.Empty<IwAnimationTrack>();
  return CanExecute(editor,targets)&&editor.ExecuteCommand(
   new HideTrackAnimationCmd(editor,targets));
 }
}
internal sealed class HideAllTracksAnimationCmd:TrackStateAnimationCommand {
 public static string GetCommandName(){return "Hide All Tracks";}
 public static string GetToolTip(){return "Hide track graphics without hiding scene objects or changing playback.";}
 public static string GetURI24Resource(){return "avares://PowerSurfacingStudio/Resources/Animation/HideAllTracks_24.png";}
 public static string GetURI32Resource(){return "avares://PowerSurfacingStudio/Resources/Animation/HideAllTracks_32.png";}
 /// <summary>
 /// Targets every track in the sequence rather than a selection.
 /// </summary>
 private HideAllTracksAnimationCmd(AnimationEditor editor):
  base(editor,editor.Sequence.Tracks,true,false,true) {}
 /// <summary>
 /// A null editor passes a null track list to CanSet instead of throwing here.
 /// </summary>
 internal static bool CanExecute(AnimationEditor editor)=>
  CanSet(editor,editor?.Sequence.Tracks,true,false,true);
 internal static bool Execute(AnimationEditor editor)=>
  CanExecute(editor)&&editor.ExecuteCommand(new HideAllTracksAnimationCmd(editor));
}
internal sealed class IsolateTracksAnimationCmd:TrackStateAnimationCommand {
 /// <summary>
 /// Ids of the tracks to switch on. Every other track in the sequence is switched off.
 /// </summary>
 private readonly System.Collections.Generic.HashSet<Guid> enabledIds;
 public static string GetCommandName()=>"Isolate Selected Tracks";
 public static string GetToolTip()
  =>"Turn selected tracks and the tracks containing selected segments on, and all other tracks in this animation off. Undo restores the previous track states.";
 public static string GetURI24Resource()
  =>"avares://PowerSurfacingStudio/Resources/SubD/S_IsolateSelection_24.png";
 public static string GetURI32Resource()
  =>"avares://PowerSurfacingStudio/Resources/SubD/S_IsolateSelection_32.png";
 /// <summary>
 /// The base gets all sequence tracks, and ValueFor chooses each track's new state by whether its
 /// id is in enabledIds.
 /// </summary>
 private IsolateTracksAnimationCmd
  (AnimationEditor editor,IwAnimationTrack[] tracks):
  base(editor,editor.Sequence.Tracks,false,true,false)
  =>enabledIds=tracks.Select(t=>t.Id).ToHashSet();
 protected override bool ValueFor(IwAnimationTrack track)
  =>enabledIds.Contains(track.Id);
 internal static bool CanExecute
  (AnimationEditor editor,IwAnimationTrack[] tracks)
 {
  // Rejects null or empty input, and any null or disposed track or one whose parent is a different
  // sequence.
  if(editor?.CanChangeTrackState!=true||tracks==null||tracks.Length==0
   ||tracks.Any(t=>t==null||t.IsDisposed||t.Parent!=editor.Sequence))
   return false;
  // Allows isolation only when it would change something: a selected track that isn't active, or
  // an unselected track that is enabled. If selected A and B are active and the only other track C
  // is disabled, this returns false.
  var selected=tracks.ToHashSet();
  return editor.Sequence.Tracks.Any(t=>
   selected.Contains(t)?!editor.IsTrackActive(t):t.Enabled);
 }
 internal static bool Execute
  (AnimationEditor editor,IwAnimationTrack[] tracks)
 {
  IwAnimationTrack[] targets=tracks?.Distinct().ToArray()
   ??Array.Empty<IwAnimationTrack>();
  return CanExecute(editor,targets)&&editor.ExecuteCommand(
   new IsolateTracksAnimationCmd(editor,targets));
 }
}
internal sealed class MakeBezierAnimationCmd:SetPathAnimationCommand {
 public static string GetCommandName(){return "Make Bézier";}
 public static string GetToolTip()
  {return "Apply cubic Bézier interpolation with editable tangent handles to selected tracks.";}
 public static string GetURI24Resource()
  {return "avares://PowerSurfacingStudio/Resources/Animation/MakeBezier_24.png";}
 public static string GetURI32Resource()
  {return "avares://PowerSurfacingStudio/Resources/Animation/MakeBezier_32.png";}
 private MakeBezierAnimationCmd(AnimationEditor editor):
  base(editor,"Tangent") {}
 internal static bool CanExecute(AnimationEditor editor)
  =>CanSetPath(editor,"Tangent");
 internal static bool Execute(AnimationEditor editor)
  =>CanExecute(editor)&&editor.ExecuteCommand(new MakeBezierAnimationCmd(editor));
}
internal sealed class MakeNurbsAnimationCmd:SetPathAnimationCommand {
 public static string GetCommandName(){return "Make NURBS";}
 public static string GetToolTip()
  {return "Apply automatic smooth position interpolation to selected object or camera tracks.";}
 public static string GetURI24Resource()
  {return "avares://PowerSurfacingStudio/Resources/Animation/MakeNurbs_24.png";}
 public static string GetURI32Resource()
  {return "avares://PowerSurfacingStudio/Resources/Animation/MakeNurbs_32.png";}
 private MakeNurbsAnimationCmd(AnimationEditor editor):
  base(editor,"3D spline") {}
 internal static bool CanExecute(AnimationEditor editor)
  =>CanSetPath(editor,"3D spline");
 internal static bool Execute(AnimationEditor editor)
  =>CanExecute(editor)&&editor.ExecuteCommand(new MakeNurbsAnimationCmd(editor));
}
/// <summary>
/// Drops the dragged path handles inside the selected path segments, the start key's outgoing
/// side and the end key's incoming side, so those segments follow their automatic tangents again.
/// The handles are kept by key id and point, so undo puts the same offsets back.
/// </summary>
internal sealed class ResetHandlesAnimationCmd:AnimationEditCommand {
 /// <summary>
 /// One handle side of a keyframe: the key's id, which path point, the direction and the offset
 /// that was removed.
 /// </summary>
 private sealed record Side(Guid Key,IwAnimationPathPoint Point,bool Outgoing,IwCameraVector Offset);
 private readonly Side[] removed;
 private readonly bool camera;
 public static string GetCommandName(){return "Reset Handles";}
 public static string GetToolTip()
  {return "Remove the dragged tangent handles from the selected path segments so they follow the automatic path again.";}
 public static string GetURI24Resource()
  {return "avares://PowerSurfacingStudio/Resources/Animation/ResetHandles_24.png";}
 public static string GetURI32Resource()
  {return "avares://PowerSurfacingStudio/Resources/Animation/ResetHandles_32.png";}
 private ResetHandlesAnimationCmd(AnimationEditor editor):base(editor)
 {
  // The handles are captured at construction, so undo restores the offsets that existed before
  // execution.
  removed=Sides(editor);
  camera=editor.SelectedPathSegments.Any(s=>s.Track?.Kind==IwAnimationTrackKind.Camera);
 }
 /// <summary>
 /// Each segment with both keys gives its start key's outgoing side and its end key's incoming
 /// side. Both Position and CameraTarget are checked on each side, and only offsets that exist are
 /// kept. A segment with Position handles on both ends yields two sides. Distinct uses record
 /// equality to drop repeats, such as the same segment listed twice.
 /// </summary>
 private static Side[] Sides(AnimationEditor editor)=>
  editor.SelectedPathSegments.Where(s=>s.StartKeyframe is not null&&s.EndKeyframe is not null)
   .SelectMany(s=>new[]{(Key:s.StartKeyframe,Outgoing:true),(Key:s.EndKeyframe,Outgoing:false)})
   .SelectMany(side=>new[]{IwAnimationPathPoint.Position,IwAnimationPathPoint.CameraTarget}
    .Select(point=>IwAnimationPathHandles.Offset(side.Key,point,side.Outgoing) is { } offset
     ?new Side(side.Key.Id,point,side.Outgoing,offset):null))
   .Where(side=>side is not null).Distinct().ToArray();
 internal static bool CanExecute(AnimationEditor editor)
  =>CanEdit(editor)&&Sides(editor).Length!=0;
 internal static bool Execute(AnimationEditor editor)
  =>CanExecute(editor)&&editor.ExecuteCommand(new ResetHandlesAnimationCmd(editor));
 protected override void ExecuteInternal()
 {
  // Keyframes are looked up again by id on each run, so execute and undo don't depend on object
  // references held from construction.
  var keys=ResolveKeys();
  // Setting the offset to null removes the dragged handle.
  foreach(var side in removed)IwAnimationPathHandles.Set(keys[side.Key],side.Point,side.Outgoing,null);
  // Only execution turns on camera following, and only if a selected segment is on a camera track.
  // Undo doesn't.
  if(camera)Editor.EnableCameraFollowingForOperation();
 }
 protected override void UndoInternal()
 {
  var keys=ResolveKeys();
  foreach(var side in removed)IwAnimationPathHandles.Set(keys[side.Key],side.Point,side.Outgoing,side.Offset);
 }
}
internal sealed class InsertKeyframeAnimationCmd:TrackStructureAnimationCommand {
 /// <summary>
 /// The pose and time to record are both fixed when the command is created.
 /// </summary>
 private readonly IwObjectTransformPose pose;
 private readonly double at;
 /// <summary>
 /// Id of the keyframe created or updated by ExecuteFirst, read back by Execute.
 /// </summary>
 private Guid resultId;
 public static string GetCommandName()=>"Insert keyframe";
 public static string GetToolTip()
  =>"Record the current object pose at the playhead. Update an existing keyframe instead of duplicating it.";
 public static string GetURI24Resource()
  =>"avares://PowerSurfacingStudio/Resources/Animation/InsertKeyframe_24.png";
 public static string GetURI32Resource()
  =>"avares://PowerSurfacingStudio/Resources/Animation/InsertKeyframe_32.png";
 private InsertKeyframeAnimationCmd(AnimationEditor editor,IwAnimationTrack track,
  IwObjectTransformPose pose,double at):base(editor,track)
 {
  this.pose=pose;
  this.at=at;
 }
 internal static bool CanExecute
  (AnimationEditor editor,IwAnimationTrack track,double at)
 {
  // The time must be finite and between 0 and 86,400 inclusive.
  if(!MembershipAnimationCommand.CanTarget(editor,track)||!double.IsFinite(at)||at<0||at>86_400)
   return false;
  // After snapping, any key closer than one frame counts as the existing key. If a second key is
  // also that close, the command is refused. At 30 fps a frame is about 0.0333, so with the time
  // snapped to 1.0, keys at 0.98 and 1.02 are both within range and CanExecute returns false.
  double time=editor.SnapTime(at);
  double frame=1/editor.Sequence.FramesPerSecond;
  var existing=track.ObjectTransformKeys.FirstOrDefault
   (k=>Math.Abs(k.Time-time)<frame-1e-9);
  return !track.ObjectTransformKeys.Any
    (k=>!ReferenceEquals(k,existing)&&Math.Abs(k.Time-time)<frame-1e-9)
   &&AnimationEditor.FitsTrackPlayback(track,existing,time);
 }
 internal static IwObjectTransformKeyframe Execute
  (AnimationEditor editor,IwAnimationTrack track,
   IwObjectTransformPose pose,double at)
 {
  // A null or invalid pose throws before any time checks are made.
  ArgumentNullException.ThrowIfNull(pose);
  pose.Validate();
  // Unlike CanExecute, a failed check here throws instead of returning false.
  if(!CanExecute(editor,track,at))
   throw new InvalidDataException
    ("Finish the current edit and choose a keyframe time within the track's playback limits.");
  // This match needs the snapped time to within 1e-12, much tighter than the frame tolerance used
  // in CanExecute.
  var existing=track.ObjectTransformKeys.FirstOrDefault
   (k=>Math.Abs(k.Time-editor.SnapTime(at))<1e-12);
  // An identical pose on an ordinary key returns that key without running a command, so no undo
  // step is added.
  if(existing!=null&&!existing.IsAutomaticEndpoint&&existing.Pose==pose)
   return existing;
  var command=new InsertKeyframeAnimationCmd(editor,track,pose,at);
  // After success, the track is found again in the sequence by id and the key by resultId. A
  // failed ExecuteCommand returns null.
  return editor.ExecuteCommand(command)
   ?editor.Sequence.ObjectTracks.Single(t=>t.Id==track.Id)
     .ObjectTransformKeys.Single(k=>k.Id==command.resultId)
   :null;
 }
 /// <summary>
 /// Stores the upserted key's id so Execute can return that keyframe.
 /// </summary>
 protected override void ExecuteFirst(IwAnimationTrack track)
  =>resultId=Editor.UpsertObjectKeyframe(track,pose,at).Id;
}
