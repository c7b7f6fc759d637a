/*
 * Edits camera keyframes, sequence length, interval easing and exploded-view tracks for one
 * animation sequence. Most edits run inside Change(...) or through command objects. ExecuteCommand
 * sends a command through RunCommand, which snapshots the sequence data, playback state and time,
 * and restores them if the command throws; it then pushes the command onto the undo stack, clears
 * redo and calls FinishCommand to mark the node modified, prune the selection, clamp the time and
 * notify. The host view takes part through events: many camera operations raise PauseRequested and
 * call EnableCameraFollowingForOperation before they change anything. The fields executingCommand,
 * editStart and timingEdit decide whether a new edit may start.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Text.Json;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>Edits one animation sequence through immutable snapshots and undoable retiming commands.</summary>
public sealed partial class AnimationEditor {
 /// <summary>
 /// RunCommand sets executingCommand only while a command's Execute or Undo is running, and
 /// CanChangeTrackState and HasActiveEdit read it to block nested edits.
 /// </summary>
 Guid? selectedCompositionId,selectedCameraId;bool executingCommand;
 /// <summary>
 /// Upper bound in seconds for SetSequenceLength and for the end time of a new explosion, which the
 /// explosion error message describes as 24 hours.
 /// </summary>
 public const double MaximumTime=86400;
 internal const string MoveObjectsTip="Move objects during playback and scrubbing. Turn off to hold existing tracks at their current positions while animating a new object. Tracks already turned off stay off. Final renders are unchanged.";
 internal const string MirrorTrackTip="Play each selected object track backward starting at the playhead, but not before its forward motion ends. Keeps the original keys, easing and opacity on each track.";
 internal const string SpatialMirrorTip="Create independent, spatially mirrored copies of the selected object motions across an offset axis or construction plane. No objects are copied or assigned. Use Add To Track afterwards. Timing and reverse playback are preserved.";
 internal const string FollowCameraTip="Follow the animated camera during playback and scrubbing. Turn off to edit object paths from your own view. Rendered camera animation is unchanged.";
 /// <summary>
 /// editStart is non-null while an edit gesture is open, and the track-state path of ExecuteCommand
 /// fills in its Playback once.
 /// </summary>
 AnimationEditor.EditSnapshot editStart;AnimationEditor.PropertyEditHistory propertyEditHistory;
 /// <summary>
 /// A non-null timingEdit marks a retiming in progress, which makes CanChangeTrackState false.
 /// </summary>
 Guid? selectedId,editingKeyframeId,editingSegmentId;double time;RetimeAnimationCmd timingEdit;
 /// <summary>
 /// playbackCameraKeys is assigned by PreviewCamera through ??= only while playing and only when it
 /// is null, so later frames evaluate that same list.
 /// </summary>
 Guid diagnosticGesture;string diagnosticCommand;IReadOnlyList<IwCameraKeyframe> playbackCameraKeys;
 IwAnimationTrack hoveredTrack;object hoverOwner;
 /// <summary>
 /// Null when no camera key is selected or when the selected id no longer matches any key.
 /// </summary>
 public IwCameraKeyframe SelectedCameraKey=>Sequence.CameraKeys.FirstOrDefault(k=>k.Id==selectedCameraId);
 public event Action<bool>CameraInspectionRequested;
 /// <summary>
 /// Returns early when nothing changes, to avoid a redundant notification. Turning following on
 /// also leaves camera-path inspection, and the preview is only pushed when enabling.
 /// </summary>
 public void SetFollowCamera(bool enabled){if(FollowCamera==enabled)return;FollowCamera=enabled;if(enabled&&InspectingCameraPath)InspectCameraPath(false);Notify();if(enabled)PreviewCamera();}
 public bool PreviewCameraOnScrub{get;private set;}
 public bool HasPendingCameraView{get;internal set;}
 public bool InspectingCameraPath{get;internal set;}
 internal bool IsPlaying{get;private set;}
 internal void SetPlaying(bool value){if(IsPlaying!=value){IsPlaying=value;Notify();}}
 public void SetShowCameraPoints(bool show){ShowCameraPoints=show;Notify();}
 public void InspectCameraPath(bool inspect){if(inspect)EnableCameraFollowingForOperation();RequestPause();CameraInspectionRequested?.Invoke(inspect);}
 public void ShowCameraKeyView(){EnableCameraFollowingForOperation();InspectCameraPath(false);var key=SelectedCameraKey;if(key!=null)Seek(key.Time,true);}
 /// <summary>
 /// Only the chosen point is replaced and the other is copied from the key's current view. An
 /// InvalidDataException from building or applying the pose becomes a status message, so the key
 /// stays unchanged.
 /// </summary>
 public void SetCameraPoint(bool eyePoint,IwCameraVector point){var key=SelectedCameraKey;if(key==null)return;RequestPause();try{var pose=key.View.WithPoints(eyePoint?point:key.View.Eye,eyePoint?key.View.LookAt:point);EnableCameraFollowingForOperation();Change(()=>SetCameraKeyView(key,pose));if(PreviewCameraOnScrub)PreviewCamera();}catch(InvalidDataException e){SetStatus(e.Message);}}
 public event Action<CameraCaptureKind>CameraCaptureRequested;public event Action<IwCameraPose>CameraPreviewRequested;public event Action PauseRequested;public event Action ScrubStarting;public event Action CameraDraftDiscardRequested;
 public void RequestPause()=>PauseRequested?.Invoke();
 public void BeginScrub(){RequestPause();ScrubStarting?.Invoke();}
 public void CommitScrub()=>Seek(Time,true);
 public void DiscardCameraDraft(){EnableCameraFollowingForOperation();CameraDraftDiscardRequested?.Invoke();}
 public void RequestCameraCapture(CameraCaptureKind kind){RequestPause();EnableCameraFollowingForOperation();CameraCaptureRequested?.Invoke(kind);}
 public void SetCameraScrubPreview(bool enabled){EnableCameraFollowingForOperation();if(enabled&&!PreviewCameraOnScrub)ScrubStarting?.Invoke();PreviewCameraOnScrub=enabled;Notify();if(enabled)PreviewCamera();}
 /// <summary>
 /// While playing, the cached key list is evaluated instead of the live one. No event is raised
 /// when Evaluate returns null.
 /// </summary>
 public void PreviewCamera(){if(!FollowCamera)return;var keys=IsPlaying?playbackCameraKeys??=Sequence.CameraKeys:Sequence.CameraKeys;var pose=IwCameraAnimation.Evaluate(keys,Time,false);if(pose!=null)CameraPreviewRequested?.Invoke(pose);}
 /// <summary>
 /// Clearing the selection calls Notify directly because no Seek runs to do it. Selecting seeks to
 /// the key's time with false as the second argument, whereas CommitScrub passes true.
 /// </summary>
 public void SelectCameraKey(IwCameraKeyframe key){if(key==null)Selection.Clear();else Selection.Select(key);Hover(null,null);if(key!=null)Seek(key.Time,false);else Notify();}
 /// <summary>
 /// The guards run before anything changes: a non-initial capture needs an existing camera key, and
 /// ReplaceSelected needs a selection. replaced is computed before Execute because Execute changes
 /// the key list. At 30 fps the tolerance is just under 1/30 s, so capturing at 1.00 s next to a
 /// key at 1.02 s counts as a replacement.
 /// </summary>
 public IwCameraKeyframe CaptureCamera(IwCameraPose pose,CameraCaptureKind kind){pose.Validate();if(kind!=CameraCaptureKind.Initial&&Sequence.CameraKeys.Count==0){SetStatus("Set the initial camera first.");return null;}if(kind==CameraCaptureKind.ReplaceSelected&&SelectedCameraKey==null)return null;if(!CaptureCameraAnimationCmd.CanExecute(this,kind))return null;EnableCameraFollowingForOperation();PreviewCameraOnScrub=false;var at=kind==CameraCaptureKind.ReplaceSelected?SelectedCameraKey.Time:kind==CameraCaptureKind.Initial?0:SnapTime(Time);var replaced=kind==CameraCaptureKind.ReplaceSelected||Sequence.CameraKeys.Any(k=>Math.Abs(k.Time-at)<1.0/Sequence.FramesPerSecond-1e-9);var key=CaptureCameraAnimationCmd.Execute(this,pose,kind);if(key==null)return null;SelectCameraKey(key);SetStatus(replaced?$"Camera view replaced at {key.Time:0.##} s.":$"Camera keyframe set at {key.Time:0.##} s. Move the camera, choose a time, then set another keyframe.");return key;}
 public void MoveCameraKey(IwCameraKeyframe key,double at)=>MoveKeyframe(key,at);
 public void DeleteCameraKey(){var key=SelectedCameraKey;if(key==null||!DeleteKeyframeAnimationCmd.CanExecute(this,key))return;if(DeleteKeyframeAnimationCmd.Execute(this,key,true))SelectCameraKey(null);}
 /// <summary>
 /// Non-finite input is ignored. The minimum is the largest of one frame, the latest track
 /// PlaybackEnd and the latest composition key time. For example, with a track ending at 5 s and a
 /// composition key at 7 s, a request for 3 s gives a length of 7 s, and the playhead is pulled
 /// inside the new length.
 /// </summary>
 public void SetSequenceLength(double length){if(!double.IsFinite(length))return;var minimum=Math.Max(1.0/Sequence.FramesPerSecond,Sequence.Tracks.Select(m=>m.PlaybackEnd).DefaultIfEmpty(0).Max());minimum=Math.Max(minimum,Sequence.CameraCompositions.SelectMany(c=>c.Keys).Select(k=>k.Time).DefaultIfEmpty(0).Max());Change(()=>{Sequence.Length=Math.Clamp(length,minimum,MaximumTime);time=Math.Min(time,Sequence.Length);});}
 /// <summary>
 /// WithUpVector on a throwaway pose validates the direction before Change runs, so a rejected
 /// vector leaves the sequence untouched. A null direction disposes the existing constraint;
 /// otherwise the existing one is reused or a new one is created.
 /// </summary>
 public void SetCameraUpLock(IwCameraVector? direction){EnableCameraFollowingForOperation();RequestPause();try{if(direction!=null)new IwCameraPose().WithUpVector(direction.Value,true);Change(()=>{if(direction!=null){(Sequence.CameraUpLock??new IwCameraUpConstraint(Sequence)).Direction=direction.Value;Sequence.Version=6;}else Sequence.CameraUpLock?.Dispose();});PreviewCamera();SetStatus(direction==null?"Camera up follows the saved views and keyframe easing.":"Camera up is locked for this animation. Near a parallel viewing direction, authored roll provides a stable fallback.");}catch(InvalidDataException e){SetStatus(e.Message);}}
 public void SetCameraUpVector(IwCameraVector direction){EnableCameraFollowingForOperation();var key=SelectedCameraKey;if(key==null)return;RequestPause();try{var pose=key.View.WithUpVector(direction,false);Change(()=>key.View=pose);Seek(key.Time,true);}catch(InvalidDataException e){SetStatus(e.Message);}}
 /// <summary>
 /// The view is evaluated at the playhead, and SetView gets true as its third argument only when
 /// the composition has more than one key.
 /// </summary>
 public void SetCompositionUpVector(IwCameraVector direction){EnableCameraFollowingForOperation();var source=SelectedComposition;if(source==null)return;RequestPause();try{var pose=source.Evaluate(Time).WithUpVector(direction,false);Change(()=>source.SetView(Time,pose,source.Keys.Count>1));ShowComposition();}catch(InvalidDataException e){SetStatus(e.Message);}}
 internal bool TrackStateEditing{get;set;}
 /// <summary>
 /// Track state may change only while the node is alive, no command or retiming is running, and
 /// either no edit is open or the open edit is a track-state edit.
 /// </summary>
 internal bool CanChangeTrackState=>!Node.IsDisposed&&!executingCommand&&timingEdit==null&&(editStart==null||TrackStateEditing);
 internal bool HasActiveEdit=>editStart!=null||timingEdit!=null||executingCommand;
 internal void SetCommandTime(double value)=>time=Math.Clamp(value,0,Sequence.Length);
 /// <summary>
 /// Track-state commands issued during an open track-state edit run without touching the undo
 /// stack, because the open edit owns them. editStart keeps the first captured playback state.
 /// </summary>
 internal bool ExecuteCommand(AnimationEditCommand command){
  if(command?.Editor==this&&command is TrackStateAnimationCommand&&editStart!=null&&TrackStateEditing&&CanChangeTrackState){
   // The conditions are checked again after RequestPause because pause handlers may end the edit.
   RequestPause();if(editStart==null||!TrackStateEditing||!CanChangeTrackState)return false;editStart=editStart with{Playback=editStart.Playback??CapturePlaybackState()};RunCommand(command,false);Notify();return true;}
  if(command?.Editor!=this||!AnimationEditCommand.CanEdit(this))return false;
  // CanEdit is checked again after the pause for the same reason.
  RequestPause();if(!AnimationEditCommand.CanEdit(this))return false;
  RunCommand(command,false);
  // Redo is cleared because a new command invalidates the redo chain.
  undo.Push(command);redo.Clear();FinishCommand();
  return true;
 }
 void RunCommand(AnimationEditCommand command,bool undoing){
  // Any exception rolls back data, playback state, time and selection before it is rethrown, so
  // callers see the sequence as it was before the command.
  using(DiagnosticAnimationJournal.BeginCommand()){
   var data=CaptureEdit(null);var playback=CapturePlaybackState();double oldTime=time;
   // For example, undoing a SetEasingAnimationCmd is labelled "Undo SetEasingAnimationCmd".
   diagnosticCommand=(undoing?"Undo ":"")+command.GetType().Name;
   executingCommand=true;
   try{if(undoing)command.Undo();else command.Execute();}
   catch{RestoreData(Parse(data.Data));RestorePlaybackState(playback);time=oldTime;Selection.Prune();throw;}
   finally{executingCommand=false;CommandManager.InvalidateRequerySuggested();}
  }
 }
 /// <summary>
 /// The time is clamped because the command may have shortened the sequence.
 /// </summary>
 void FinishCommand(){Node.MarkModified();Selection.Prune();time=Math.Min(time,Sequence.Length);Notify();if(PreviewCameraOnScrub)PreviewCamera();diagnosticCommand=null;}
 public event Action FitTimelineRequested;public void RequestFitTimeline()=>FitTimelineRequested?.Invoke();
 public bool TrySetDuration(double seconds,bool scaleTiming,out string error){return!scaleTiming?ApplyDurationAnimationCmd.Execute(this,seconds,out error):ScaleDurationAnimationCmd.Execute(this,seconds,out error);}
 /// <summary>
 /// Only nodes the selection owns count. Each key maps to its incoming or outgoing segment, missing
 /// segments are dropped, and Distinct removes a segment that was selected both directly and
 /// through its key.
 /// </summary>
 internal IReadOnlyList<IwAnimationSegment> EasingSegments(IEnumerable<GraphNode> nodes,bool beforeKey)=>nodes.Where(Selection.Owns).Select(node=>node is IwAnimationSegment segment?segment:node is IwAnimationKeyframe key?(beforeKey?key.IncomingSegment:key.OutgoingSegment):null).Where(segment=>segment!=null).Distinct().ToArray();
 /// <summary>
 /// Scalar channels with a Linear path report zero easing on both sides. EaseIn 20 with EaseOut 0
 /// gives ("Ease In", 20), while 20 with 30 gives a NaN percent and a null preset on scalar
 /// channels.
 /// </summary>
 internal static (string Preset,double Percent)IntervalEasing(IwAnimationSegment segment){
  if(segment.PositionPath=="Constant")return(null,double.NaN);
  double ease=segment.Channel.IsScalar&&segment.PositionPath=="Linear"?0:segment.EaseIn;
  double easeOut=segment.Channel.IsScalar&&segment.PositionPath=="Linear"?0:segment.EaseOut;
  if(ease==0&&easeOut==0)return("Linear",0);
  if(easeOut==0)return("Ease In",ease);
  if(ease==0)return("Ease Out",easeOut);
  if(ease!=easeOut)return(segment.Channel.IsScalar?null:"Ease In/Out",double.NaN);
  return("Ease In/Out",ease);
 }
 internal void SetIntervalEasing(IEnumerable<IwAnimationSegment> targets,string preset,double strength=20){
  if(preset is not("Linear"or"Ease In"or"Ease Out"or"Ease In/Out"))throw new ArgumentException("Choose Linear, Ease In, Ease Out, or Ease In/Out.",nameof(preset));
  if(!double.IsFinite(strength)||strength<0||strength>100)throw new ArgumentOutOfRangeException(nameof(strength));
  // A single strength drives both sides, so "Ease In/Out" at 20 sets both to 20 and "Linear" sets
  // both to 0.
  SetEasingAnimationCmd.Execute(this,targets,preset is"Ease In"or"Ease In/Out"?strength:0,preset is"Ease Out"or"Ease In/Out"?strength:0,true);
 }
 internal void SetIntervalEaseDuration(IEnumerable<IwAnimationSegment> targets,bool atStart,double percent){
  if(!double.IsFinite(percent)||percent<0||percent>100)throw new ArgumentOutOfRangeException(nameof(percent));
  // Only the chosen end receives the percent and the other end is passed as null.
  SetEasingAnimationCmd.Execute(this,targets,atStart?percent:null,atStart?null:percent,false);
 }
 internal event Action ExplodeRequested;
 internal void RequestExplode(){if(AnimationEditCommand.CanEdit(this)){RequestPause();ExplodeRequested?.Invoke();}}

 /// <summary>
 /// The local bounding-box center is mapped with the placement axes and per-axis scale; for
 /// example, c = (1, 0, 0) with x scale 2 gives the origin plus twice XAxis. An invalid box falls
 /// back to the placement origin.
 /// </summary>
 internal static IwVector3d ExplosionObjectCenter(AbsGeometricObject item){var placement=item.NodePlacement;if(!item.LocalBoundingBox.IsValid())return placement.Origin;var c=item.LocalBoundingBox.Center();return placement.Origin+placement.XAxis*(c.x*placement.Scale.x)+placement.YAxis*(c.y*placement.Scale.y)+placement.ZAxis*(c.z*placement.Scale.z);}
 static double ExplosionLength(IwVector3d v)=>Math.Sqrt(v.x*v.x+v.y*v.y+v.z*v.z);
 /// <summary>
 /// A geometric object ends the recursion whether or not it qualifies. History containers are
 /// walked in command order.
 /// </summary>
 static IEnumerable<AbsGeometricObject>ExplosionModelObjects(GraphNode node){
  if(node is AbsGeometricObject item){
   if(!item.IsDisposed&&item.IsMoveable&&item is not VPGAMeshFaceGroupObject)yield return item;
   yield break;
  }
  foreach(var child in node is PartHistoryContainer history?history.GetOrderedCommands().Cast<GraphNode>():node.GetChildren())
   foreach(var found in ExplosionModelObjects(child))yield return found;
 }
 internal IwAnimationTrack[]CreateExplosion(PlatformContext context,IEnumerable<Guid>ids,double distance,double duration,double delay,bool selectionCenter,bool separateTracks){
  if(!AnimationEditCommand.CanEdit(this))throw new InvalidOperationException("Finish the current animation edit first.");
  var selected=ids.Distinct().Select(id=>context.GetChildByGuid(id)).OfType<AbsGeometricObject>().Where(o=>!o.IsDisposed&&o.IsMoveable&&o is not VPGAMeshFaceGroupObject).ToArray();
  // For example, four objects with a 1 s duration and a 0.5 s delay give a total of 1 + 0.5 × 3 =
  // 2.5 s.
  double start=Time,total=duration+delay*Math.Max(0,selected.Length-1);
  if(selected.Length==0||!double.IsFinite(distance)||distance<=0||!double.IsFinite(duration)||duration<1.0/Sequence.FramesPerSecond||!double.IsFinite(delay)||delay<0||!double.IsFinite(total)||start+total>MaximumTime)throw new InvalidDataException("Choose objects, a positive distance, and valid timing within 24 hours.");
  var selectedCenter=MotionObjectCenter(context,selected.Select(m=>m.UniqueGUID));
  // The center is either the center of the chosen objects or the center of every qualifying model
  // object.
  var origin=selectionCenter?selectedCenter:MotionObjectCenter(context,ExplosionModelObjects(context.GraphicObjContainer).Select(m=>m.UniqueGUID));
	  selected=selected.OrderByDescending(o=>ExplosionLength(ExplosionObjectCenter(o)-origin)).ToArray();
	  // The driver is the farthest object whose center is not on the origin, which gives the
	  // explosion an outward direction.
	  var driver=selected.FirstOrDefault(o=>ExplosionLength(ExplosionObjectCenter(o)-origin)>0);
	  if(driver==null)throw new InvalidDataException("All selected object centers coincide with the explosion center; there is no outward direction.");
  var created=new List<IwAnimationTrack>();
  RequestPause();
  // The tracks are built farthest-first, so the driver starts at the playhead and every other
  // object waits one delay step more than the one before it.
  Change(()=>created.AddRange(CreateExplosionTracks(start,delay,duration,separateTracks,selected,driver,origin,distance)));
  // The first created track becomes active, and the playhead moves to the end of the explosion
  // without committing.
  Activate(created[0]);Seek(start+total,false);return created.ToArray();
 }
}
