/*
 * Hosts an animation toolbar (transport buttons, frame-rate picker, duration, loop and snap
 * toggles, zoom and key insertion) above a scrolling timeline, and drives playback. TogglePlay
 * starts a stopwatch and a dispatcher timer; each Tick measures the wall-clock time since the
 * previous tick and AdvancePlayback moves the editor's time by that amount, wrapping or stopping
 * at the ends. Refresh copies editor state back into the controls, with the updating flag keeping
 * their change handlers from writing it back. Fit-to-window scaling is posted to the UI dispatcher
 * when the viewport or sequence length changes, and Dispose unhooks every editor event
 * subscription.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.AvaloniaUI;
using Teltazo.OpenGL;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

public sealed partial class AnimationBar:UserControl,System.IDisposable{
 public AnimationTimeline Timeline{get;}
 readonly AnimationEditor editor;
 /// <summary>
 /// The 33 ms interval only holds until the first Refresh, which sets it to one frame at the
 /// sequence's rate.
 /// </summary>
 readonly DispatcherTimer timer=new(){Interval=System.TimeSpan.FromMilliseconds(33)};
 readonly System.Diagnostics.Stopwatch clock=new();
 /// <summary>
 /// Stopwatch reading at the previous tick, so playback advances by real elapsed time rather than
 /// by tick count.
 /// </summary>
 double previousSeconds;
 /// <summary>
 /// +1 plays forward and -1 plays backward; it also decides which button shows the Pause icon.
 /// </summary>
 int playbackDirection=1;
 readonly TextBlock time=new(){VerticalAlignment=VerticalAlignment.Center,MinWidth=96,FontSize=11};
 /// <summary>
 /// Set while Refresh writes controls, so their change handlers return instead of pushing values
 /// back into the editor.
 /// </summary>
 bool updating;
 /// <summary>
 /// Re-entrancy guard for AdvancePlayback.
 /// </summary>
 bool advancing;
 /// <summary>
 /// Handle from Graphics.BeginViewportAnimationMovement, held for the length of playback and
 /// disposed in Pause.
 /// </summary>
 System.IDisposable? effectsPlayback;
 readonly ComboBox fps;
 readonly CheckBox loop,snap;
 readonly Button play,playBackward,insertKey;
 readonly ScrollViewer scroll,toolbarScroll;
 internal AnimationDurationControl DurationControl{get;}=new("Timeline");
 internal System.Action? InsertKeyCommand{get;set;}
 internal System.Func<bool>? CanInsertKeyCommand{get;set;}
 /// <summary>
 /// NaN never equals a length, so the first Refresh always records the length and queues a fit.
 /// </summary>
 double displayedLength=double.NaN;
 /// <summary>
 /// fitQueued collapses repeated fit requests into a single posted callback.
 /// </summary>
 bool fitToWindow, fitQueued, disposed;
 static Button IconButton(string name,Teltazo.AvaloniaUI.UiCommand command,System.Action action){
  var b=AnimationCommandUI.Button(command,action,name);
  b.MinWidth=28;
  return b;
 }
 void SetPlayIcon(bool playing){
  AnimationCommandUI.Appearance(play,playing&&playbackDirection>0?UIAnimationCommands.Pause:UIAnimationCommands.Play);
  AnimationCommandUI.Appearance(playBackward,playing&&playbackDirection<0?UIAnimationCommands.Pause:UIAnimationCommands.PlayBackward);
 }
 void StepFrame(int direction){
  Pause();
  // Example: at 30 fps, stepping forward from 1.0 s seeks to about 1.0333 s.
  editor.Seek(editor.Time+(double)direction/editor.Sequence.FramesPerSecond,true);
 }
 public AnimationBar(AnimationEditor editor){
  this.editor=editor;
  Timeline=new AnimationTimeline(editor);
  var row=new StackPanel{Orientation=Orientation.Horizontal,Spacing=5,Margin=new Thickness(5,2)};
  row.Children.Add(IconButton("GoToAnimationStart",UIAnimationCommands.GoToStart,()=>{Pause();editor.Seek(0,true);}));
  playBackward=IconButton("PlayAnimationBackward",UIAnimationCommands.PlayBackward,TogglePlayBackward);
  row.Children.Add(playBackward);
  play=AnimationToolsPanel.Button(UIAnimationCommands.PlayPause,TogglePlay);
  play.Name="PlayAnimationTiming";
  play.MinWidth=28;
  SetPlayIcon(false);
  row.Children.Add(play);
  row.Children.Add(IconButton("GoToAnimationEnd",UIAnimationCommands.GoToEnd,()=>{Pause();editor.Seek(editor.Sequence.Length,true);}));
  row.Children.Add(IconButton("PreviousAnimationFrame",UIAnimationCommands.PreviousFrame,()=>StepFrame(-1)));
  row.Children.Add(IconButton("NextAnimationFrame",UIAnimationCommands.NextFrame,()=>StepFrame(1)));
  row.Children.Add(time);
  fps=new ComboBox{ItemsSource=new[]{24,25,30,60},Width=67,MinHeight=24};
  ToolTip.SetTip(fps,"Frames per second");
  fps.SelectionChanged+=(_,_)=>{
   if(updating)return;
   if(fps.SelectedItem is not int value)return;
   // One frame's duration, less a 1e-9 tolerance so keys exactly one frame apart still pass; at 24
   // fps, keys 0.04 s apart are rejected.
   var minimumDuration=1.0/value-1e-9;
   if(editor.Sequence.Tracks.SelectMany(t=>t.Channels).Any(c=>c.Keyframes.Zip(c.Keyframes.Skip(1)).Any(pair=>pair.Second.Time-pair.First.Time<minimumDuration))
    ||editor.Sequence.CameraCompositions.Any(c=>c.Keys.Zip(c.Keys.Skip(1)).Any(pair=>pair.Second.Time-pair.First.Time<minimumDuration))){
    editor.SetStatus("A motion or camera keyframe interval is shorter than one frame at that frame rate.");
    // Puts the combo back on the current rate; updating is set during Refresh, so this handler
    // returns early.
    Refresh();
    return;
   }
   editor.Change(()=>editor.Sequence.FramesPerSecond=value);
  };
  row.Children.Add(fps);
  DurationControl.Bind(editor);
  row.Children.Add(DurationControl);
  loop=new CheckBox{Content="Loop", VerticalAlignment=VerticalAlignment.Center};
  AnimationCommandUI.Appearance(loop,UIAnimationCommands.Loop,false);
  loop.IsCheckedChanged+=(_,_)=>{if(!updating)editor.Loop=loop.IsChecked==true;};
  row.Children.Add(loop);
  snap=new CheckBox{Content="Snap", IsChecked=true, VerticalAlignment=VerticalAlignment.Center};
  AnimationCommandUI.Appearance(snap,UIAnimationCommands.Snap,false);
  snap.IsCheckedChanged+=(_,_)=>{if(!updating)editor.Snap=snap.IsChecked==true;};
  row.Children.Add(snap);
  row.Children.Add(IconButton("ZoomOutAnimationTimeline",UIAnimationCommands.ZoomOut,()=>Zoom(.8)));
  row.Children.Add(IconButton("ZoomInAnimationTimeline",UIAnimationCommands.ZoomIn,()=>Zoom(1.25)));
  var fit=AnimationToolsPanel.Button(UIAnimationCommands.FitTimeline,FitEntireAnimation);
  fit.Name="FitAnimationTimeline";
  row.Children.Add(fit);
  // Disabled in track-state mode; otherwise CanInsertKeyCommand decides when set, else it needs
  // time-selection-only mode off and at least one key-insertion track.
  insertKey=AnimationToolsPanel.Button(UIAnimationCommands.InsertKeyframe,()=>{
   Pause();
   if(InsertKeyCommand is not null)InsertKeyCommand();
   else editor.InsertSelectedTrackKeys();
  },()=>!Timeline.TrackStateOnly
   &&(CanInsertKeyCommand?.Invoke()??(!Timeline.TimeSelectionOnly&&editor.KeyInsertionTracks.Length>0)));
  insertKey.Name="InsertAnimationTrackKeyframeToolbar";
  insertKey.Content="Key";
  ToolTip.SetTip(insertKey,
   "Insert a keyframe into every selected camera or object track at the playhead. Outside a track, extend it with its nearest endpoint pose. Object-track gizmos appear so you can move the new keys.");
  row.Children.Add(insertKey);
  // Row 0 sizes to the toolbar, which scrolls horizontally; row 1 gives the timeline the remaining
  // height.
  var root=new Grid{RowDefinitions=new RowDefinitions("Auto,*")};
  toolbarScroll=new ScrollViewer{Content=row,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,
   VerticalScrollBarVisibility=ScrollBarVisibility.Disabled};
  root.Children.Add(toolbarScroll);
  scroll=new ScrollViewer{Content=Timeline,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,
   VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  Grid.SetRow(scroll,1);
  root.Children.Add(scroll);
  Content=root;
  AnimationSelectionMenu.Attach(root,()=>editor,()=>!Timeline.TimeSelectionOnly||editor.TrackStateEditing);
  editor.Changed+=Refresh;
  editor.PlaybackFrameChanged+=RefreshTime;
  editor.PauseRequested+=Pause;
  editor.FitTimelineRequested+=FitEntireAnimation;
  scroll.PropertyChanged+=ViewportChanged;
  timer.Tick+=Tick;
  // Stops the timer and the effects handle when the control leaves the visual tree.
  DetachedFromVisualTree+=(_,_)=>Pause();
  Refresh();
 }
 public void FitEntireAnimation(){fitToWindow=true;QueueFit();}
 internal TimelineView CaptureTimelineView()=>
  new(Timeline.PixelsPerSecond,scroll.Offset,fitToWindow);
 internal void RestoreTimelineView(TimelineView view,bool suspendFit=false){
  // Scale restoration otherwise enters the resize-fit path and stretches the timeline.
  fitToWindow=false;
  Timeline.PixelsPerSecond=view.PixelsPerSecond;
  Timeline.RefreshScale();
  scroll.Offset=view.Offset;
  // The offset is applied again after pending work at background priority. fitToWindow is restored
  // only here, so viewport changes raised in between find it false and queue no fit.
  Dispatcher.UIThread.Post(()=>{
   if(disposed)return;
   scroll.Offset=view.Offset;
   fitToWindow=view.FitToWindow&&!suspendFit;
  },DispatcherPriority.Background);
 }
 /// <summary>
 /// Object keyframe mode confines the timeline to time selection and locks frame rate and duration.
 /// </summary>
 internal void SetObjectKeyframeMode(bool enabled){
  Timeline.TimeSelectionOnly=enabled;
  fps.IsEnabled=!enabled;
  DurationControl.IsEnabled=!enabled;
 }
 internal void SetPropertyEditingMode(bool enabled){
  Timeline.TrackStateOnly=enabled;
  toolbarScroll.IsEnabled=!enabled;
 }
 void ViewportChanged(object? sender,AvaloniaPropertyChangedEventArgs e){
  if(e.Property==ScrollViewer.ViewportProperty)QueueFit();
 }
 void QueueFit(){
  if(!fitToWindow||fitQueued||disposed)return;fitQueued=true;
  Dispatcher.UIThread.Post(()=>{
   fitQueued=false;
   if(disposed||!fitToWindow||Timeline.IsRetiming)return;
   // Falls back to Bounds width when the viewport has not been measured yet.
   var visibleWidth=scroll.Viewport.Width>0?scroll.Viewport.Width:scroll.Bounds.Width;
   if(visibleWidth<=28||editor.Sequence.Length<=0)return;
   // 28 px is left as margin; e.g. a 628 px viewport and a 10 s sequence give 60 px/s, floored at
   // 0.0001.
   var scale=System.Math.Max(.0001,(visibleWidth-28)/editor.Sequence.Length);
   // Relative tolerance skips a RefreshScale when the scale is effectively unchanged.
   if(System.Math.Abs(Timeline.PixelsPerSecond-scale)>scale*1e-8){
    Timeline.PixelsPerSecond=scale;Timeline.RefreshScale();
   }
   // Scrolls back to the left edge and keeps the vertical position.
   scroll.Offset=new Avalonia.Vector(0,scroll.Offset.Y);
  },DispatcherPriority.Background);
 }
 void Zoom(double scale){
  fitToWindow=false;
  // The upper zoom limit is 500 px/s or the fit scale, whichever is larger, so zooming in can
  // always reach the fitted view.
  var fit=System.Math.Max(1,scroll.Viewport.Width-28)/editor.Sequence.Length;
  Timeline.PixelsPerSecond=System.Math.Clamp(Timeline.PixelsPerSecond*scale,.0001,System.Math.Max(500,fit));
  Timeline.RefreshScale();
 }
 public void Pause(){
  timer.Stop();clock.Stop();
  effectsPlayback?.Dispose();
  effectsPlayback=null;
  SetPlayIcon(false);editor.SetPlaying(false);
 }
 public void TogglePlay()=>TogglePlay(1);
 public void TogglePlayBackward()=>TogglePlay(-1);
 void TogglePlay(int direction){
  // Pressing the button for the running direction pauses; pressing the other one reverses without
  // stopping.
  if(timer.IsEnabled&&playbackDirection==direction){Pause();return;}
  if(editor.FollowCamera)editor.InspectCameraPath(false);
  // ??= keeps the existing handle when the direction switches mid-playback.
  effectsPlayback??=Graphics.BeginViewportAnimationMovement();
  try{
   playbackDirection=direction;
   // At or past the end in the play direction, playback restarts from the opposite end.
   if(direction>0&&editor.Time>=editor.Sequence.Length)editor.Seek(0,true);
   else if(direction<0&&editor.Time<=0)editor.Seek(editor.Sequence.Length,true);
   editor.PreviewCamera();
   editor.SetPlaying(true);
   // Zeroed together with the clock restart, so the first tick measures from this moment.
   previousSeconds=0;
   clock.Restart();
   timer.Start();
   SetPlayIcon(true);
  }catch{
   Pause();
   throw;
  }
 }
 void Tick(object? sender,System.EventArgs e){
  if(advancing||disposed||!timer.IsEnabled)return;
  var seconds=clock.Elapsed.TotalSeconds;
  var elapsed=seconds-previousSeconds;
  previousSeconds=seconds;
  AdvancePlayback(elapsed);
 }
 internal void AdvancePlayback(double elapsed){
  // Rejects negative, NaN or infinite steps, and any step once stopped or disposed.
  if(disposed||advancing||!timer.IsEnabled||!double.IsFinite(elapsed)||elapsed<0)return;
  advancing=true;
  try{
   Graphics.NotifyViewportAnimationMovement();
   var instant=editor.Time+playbackDirection*elapsed;
   bool reachedBoundary=false;
   if(playbackDirection>0&&instant>=editor.Sequence.Length
    ||playbackDirection<0&&instant<=0){
    // Double % keeps the dividend's sign, so adding the length wraps both ways; with length 5, 5.2
    // becomes 0.2 and -0.3 becomes 4.7.
    if(editor.Loop)
     instant=(instant%editor.Sequence.Length+editor.Sequence.Length)%editor.Sequence.Length;
    else{
     instant=playbackDirection>0?editor.Sequence.Length:0;
     reachedBoundary=true;
    }
   }
   using(Global.SuspendRepainting()){
    editor.AdvancePlaybackTo(instant);
    if(reachedBoundary)Pause();
   }
   Global.RepaintAllViews();
  }finally{advancing=false;}
 }
 /// <summary>
 /// Sequences of 60 s or more use AnimationTime.Clock on values rounded to two decimals; shorter
 /// ones show e.g. "1.50 / 10.00 s".
 /// </summary>
 void RefreshTime()=>time.Text=editor.Sequence.Length>=60
  ? AnimationTime.Clock(System.Math.Round(editor.Time,2))+" / "+AnimationTime.Clock(System.Math.Round(editor.Sequence.Length,2))
  : $"{editor.Time:0.00} / {editor.Sequence.Length:0.00} s";
 void Refresh(){
  updating=true;
  try{
   RefreshTime();
   // Ticks once per frame; 25 fps gives 40 ms.
   timer.Interval=System.TimeSpan.FromSeconds(1d/editor.Sequence.FramesPerSecond);
   // No refit while the timeline is retiming; displayedLength stays stale, so a later Refresh fits
   // it.
   if(displayedLength!=editor.Sequence.Length&&!Timeline.IsRetiming){
    displayedLength=editor.Sequence.Length;QueueFit();
   }
   fps.SelectedItem=editor.Sequence.FramesPerSecond;loop.IsChecked=editor.Loop;snap.IsChecked=editor.Snap;
  }finally{updating=false;}
 }
 public void Dispose(){
  // Set first so that posted fit callbacks and queued ticks exit early.
  disposed=true;
  Pause();timer.Tick-=Tick;editor.Changed-=Refresh;editor.PauseRequested-=Pause;editor.PlaybackFrameChanged-=RefreshTime;
  editor.FitTimelineRequested-=FitEntireAnimation;scroll.PropertyChanged-=ViewportChanged;
  DurationControl.Dispose();
  Timeline.Dispose();
 }
 /// <summary>
 /// Snapshot of zoom, scroll offset and fit mode taken by CaptureTimelineView and replayed by
 /// RestoreTimelineView.
 /// </summary>
 internal readonly record struct TimelineView(double PixelsPerSecond,Vector Offset,bool FitToWindow);
}
