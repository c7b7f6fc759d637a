/*
 * Draws one scalar animation channel as a curve inside a padded plot and lets the user select,
 * drag and delete its keys and drag spline tangent handles. Time maps across the sequence length
 * horizontally, and value maps up a padded range vertically. Selection follows the editor's
 * Changed event, and picking a key here also pushes it back to the editor. A press on a key or
 * handle begins a timing edit on the channel's track and captures the pointer. Moves then go
 * through editor methods; release ends the edit, while capture loss or detaching from the visual
 * tree cancels it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.VPGATopLevelObjects.Animation;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Core;
namespace Teltazo.Cyborg3D.Animation;

/// <summary>Bounded two-dimensional F-curve editor for scalar channels.</summary>
sealed class FCurveGraph:Control
{
 /// <summary>
 /// Margins leave room for value labels on the left, time labels below and the heading above;
 /// KeyRadius is the half-size of each key diamond.
 /// </summary>
 const double Left=56,Top=16,Right=14,Bottom=34,KeyRadius=5;
 /// <summary>
 /// The pointer is kept while a drag runs so CancelDrag can release capture without event
 /// arguments; draggingOutgoingTangent is only read while draggingTangentKey is set.
 /// </summary>
 readonly AnimationEditor editor;IwAnimationChannel?channel;IwAnimationScalarKeyframe?selectedKey;IwAnimationScalarKeyframe?draggingKey;IwAnimationScalarKeyframe?draggingTangentKey;bool draggingOutgoingTangent;sealed record TangentHandle(IwAnimationScalarKeyframe Key,bool Outgoing,Point Point);IPointer?capturedPointer;
 internal event Action? SelectionChanged;
 /// <summary>
 /// Assigning the same channel does nothing; a new channel clears the selected key so a key from
 /// another channel is never kept.
 /// </summary>
 internal IwAnimationChannel?Channel{get=>channel;set{if(ReferenceEquals(channel,value))return;channel=value;selectedKey=null;SelectionChanged?.Invoke();InvalidateVisual();}}
 internal IwAnimationScalarKeyframe?SelectedKey=>selectedKey;
 internal FCurveGraph(AnimationEditor editor)
 {
  this.editor=editor??throw new ArgumentNullException(nameof(editor)); Focusable=true;ClipToBounds=true;AutomationProperties.SetName(this,"F-curve graph");
  // Both handlers are removed on detach, and any drag in progress is cancelled first.
  editor.Changed+=SyncAnimationSelection;editor.PlaybackFrameChanged+=InvalidateVisual;
  DetachedFromVisualTree+=(_,_)=>
  {
   CancelDrag();editor.Changed-=SyncAnimationSelection;editor.PlaybackFrameChanged-=InvalidateVisual;
  };
 }
 void SyncAnimationSelection()
 {
  // A selected key switches to its own channel before it is selected; a selected scalar channel is
  // shown without a key, and any other selection keeps the current channel.
  if(editor.SelectedAnimationNode is IwAnimationScalarKeyframe key){Channel=key.Channel;SelectKey(key);}
  else if(editor.SelectedAnimationNode is IwAnimationChannel selectedChannel&&selectedChannel.IsScalar)Channel=selectedChannel;
  InvalidateVisual();
 }
 internal void SelectKey(IwAnimationScalarKeyframe? key)
 {
  // Keys from another channel are ignored, and selecting the current key again returns without
  // notifying.
  if(key is not null&&!ReferenceEquals(key.Channel,channel))return;if(ReferenceEquals(selectedKey,key))return;selectedKey=key;
  if(key is not null&&editor.Selection.Allows(key)&&!ReferenceEquals(editor.SelectedAnimationNode,key))editor.SelectAnimationNode(key,SelectAction.AddToSelectionList);
  SelectionChanged?.Invoke();InvalidateVisual();
 }
 /// <summary>
 /// Width and height are kept at least 1 so the divisions in ToTime and ToValue never divide by
 /// zero.
 /// </summary>
 Rect Plot=>new(Left,Top,Math.Max(1,Bounds.Width-Left-Right),Math.Max(1,Bounds.Height-Top-Bottom));
 /// <summary>
 /// Builds a fresh array on every access and skips keyframes that are not scalar.
 /// </summary>
 IReadOnlyList<IwAnimationScalarKeyframe> Keys=>channel?.Keyframes.OfType<IwAnimationScalarKeyframe>().ToArray()??Array.Empty<IwAnimationScalarKeyframe>();
 IBrush ForegroundBrush=>this.TryFindResource("ApplicationForegroundBrush",out object? resource)&&resource is IBrush brush?brush:Brushes.DimGray;
 (double Low,double High) ValueRange()
 {
  if(channel?.Kind is IwAnimationChannelKind.Enum or IwAnimationChannelKind.Boolean)return(0,1);
  // Values 2 and 4 give span max(2, 4*0.2) = 2 and range 1.7 to 4.3. A single key at 10 gives span
  // 2 and range 9.7 to 10.3. Enum and Boolean channels always use 0 to 1.
  var keys=Keys;if(keys.Count==0)return(0,1);double low=keys.Min(key=>key.Value),high=keys.Max(key=>key.Value);double span=Math.Max(Math.Abs(high-low),Math.Max(Math.Abs(high),1)*.2);
  return(low-span*.15,high+span*.15);
 }
 Point ToPoint(double time,double value)
 {
  // Both fractions are clamped, so keys beyond the sequence length or the range are pinned to the
  // plot edge; 1e-9 guards a zero length or span.
  var plot=Plot;var range=ValueRange();double x=plot.Left+Math.Clamp(time/Math.Max(editor.Sequence.Length,1e-9),0,1)*plot.Width;
  double y=plot.Bottom-Math.Clamp((value-range.Low)/Math.Max(range.High-range.Low,1e-9),0,1)*plot.Height;return new(x,y);
 }
 double ToTime(Point p)=>Math.Clamp((p.X-Plot.Left)/Plot.Width*editor.Sequence.Length,0,editor.Sequence.Length);
 double ToValue(Point p){var range=ValueRange();return range.Low+Math.Clamp((Plot.Bottom-p.Y)/Plot.Height,0,1)*(range.High-range.Low);}
 public override void Render(DrawingContext context)
 {
  // The transparent fill makes the whole control hit-testable, so pointer events arrive over empty
  // areas; keys are drawn after segments and the playhead so they stay on top.
  base.Render(context);context.FillRectangle(Brushes.Transparent,new Rect(Bounds.Size));var plot=Plot;var grid=new Pen(new SolidColorBrush(Color.Parse("#30808080")));
  context.DrawRectangle(null,grid,plot);DrawGrid(context,plot,grid);
  if(channel is null){DrawCentered(context,"No F-curve selected",plot);return;}
  var keys=Keys;if(keys.Count==0)DrawCentered(context,"Add a key at the current playhead",plot);
  for(int i=1;i<keys.Count;i++)DrawSegment(context,keys[i-1],keys[i]);DrawPlayhead(context,plot);
  foreach(var key in keys)DrawKey(context,key);DrawSelectedTangents(context);
 }
 void DrawGrid(DrawingContext context,Rect plot,Pen grid)
 {
  var range=ValueRange();
  for(int i=0;i<=5;i++)
  {
   // Six lines at fractions 0 to 1 in steps of 0.2; value labels use 1-fraction because y grows
   // downward.
   double fraction=i/5.0,x=plot.Left+plot.Width*fraction,value=range.Low+(range.High-range.Low)*(1-fraction);
   context.DrawLine(grid,new Point(x,plot.Top),new Point(x,plot.Bottom));var time=Text($"{editor.Sequence.Length*fraction:0.##} s",10);
   context.DrawText(time,new(x-time.Width/2,plot.Bottom+7));double y=plot.Top+plot.Height*fraction;context.DrawLine(grid,new Point(plot.Left,y),new Point(plot.Right,y));
   var label=Text(value.ToString("0.###"),10);context.DrawText(label,new(Math.Max(0,plot.Left-label.Width-7),y-label.Height/2));
  }
  // DrawGrid runs before the null-channel check, so a missing channel falls back to the Enum name.
  var heading=Text(AnimationEditor.ScalarChannelName(channel?.Kind??IwAnimationChannelKind.Enum),11);context.DrawText(heading,new(plot.Left,0));
 }
 void DrawSegment(DrawingContext context,IwAnimationScalarKeyframe start,IwAnimationScalarKeyframe end)
 {
  var pen=new Pen(new SolidColorBrush(Color.Parse("#2684FF"),1),2);var a=ToPoint(start.Time,start.Value);
  // Constant holds the start value until the end key's time, then steps vertically to the end
  // value.
  if(start.PathToNext=="Constant"){var midpoint=new Point(ToPoint(end.Time,start.Value).X,a.Y);context.DrawLine(pen,a,midpoint);context.DrawLine(pen,midpoint,ToPoint(end.Time,end.Value));return;}
  const int steps=48;
  for(int step=1;step<=steps;step++)
  {
   double fraction=step/(double)steps;
   // Time always advances linearly; only the value follows the eased progress built from
   // start.EaseOut and end.EaseIn.
   double timed=start.PathToNext=="Linear"?fraction:IwAnimationTiming.TangentProgress(fraction,start.EaseOut,end.EaseIn);
   double time=start.Time+(end.Time-start.Time)*fraction,value=start.Value+(end.Value-start.Value)*timed;var b=ToPoint(time,value);context.DrawLine(pen,a,b);a=b;
  }
 }
 void DrawKey(DrawingContext context,IwAnimationScalarKeyframe key)
 {
  var point=ToPoint(key.Time,key.Value);var geometry=new StreamGeometry();using(var gc=geometry.Open())
  {
   gc.BeginFigure(new Point(point.X,point.Y-KeyRadius),true);gc.LineTo(new Point(point.X+KeyRadius,point.Y));gc.LineTo(new Point(point.X,point.Y+KeyRadius));gc.LineTo(new Point(point.X-KeyRadius,point.Y));gc.EndFigure(true);
  }
  var fill=new SolidColorBrush(ReferenceEquals(key,selectedKey)?Color.Parse("#F6C343"):Color.Parse("#2684FF"));context.DrawGeometry(fill,ReferenceEquals(key,selectedKey)?new Pen(ForegroundBrush,1.25):null,geometry);
 }
 /// <summary>
 /// Only the x of the mapped point is used, giving a full-height line at the editor's current time.
 /// </summary>
 void DrawPlayhead(DrawingContext context,Rect plot){var x=ToPoint(editor.Time,ValueRange().Low);context.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#D84343")),1.5),new Point(x.X,plot.Top),new Point(x.X,plot.Bottom));}
 void DrawSelectedTangents(DrawingContext context)
 {
  if(selectedKey is null)return;
  foreach(var handle in TangentHandles(selectedKey))
  {
   var curve=ToPoint(handle.Key.Time,handle.Key.Value);var line=new Pen(new SolidColorBrush(Color.Parse("#70F6C343")));
   context.DrawLine(line,curve,handle.Point);context.DrawEllipse(new SolidColorBrush(Color.Parse("#F6C343")),new Pen(ForegroundBrush),handle.Point,3.5,3.5);
  }
 }
 IEnumerable<TangentHandle>TangentHandles(IwAnimationScalarKeyframe key)
 {
  // The outgoing handle sits a third of the way to the next key, with its value scaled by
  // 1-EaseOut/100: from 0 to 10 with EaseOut 0 it sits at 3.33, and with EaseOut 100 it sits flat.
  // Equal values yield no handle, because SetDraggedTangent divides by their difference.
  if(key.PathToNext=="3D spline"&&key.OutgoingSegment?.EndKeyframe is IwAnimationScalarKeyframe next&&Math.Abs(next.Value-key.Value)>1e-12)
  {double outgoing=1-key.EaseOut/100.0;yield return new(key,true,ToPoint(key.Time+(next.Time-key.Time)/3,key.Value+(next.Value-key.Value)*outgoing/3));}
  // The incoming handle exists only when the previous key's segment is a spline.
  if(key.IncomingSegment?.StartKeyframe is IwAnimationScalarKeyframe previous&&previous.PathToNext=="3D spline"&&Math.Abs(key.Value-previous.Value)>1e-12)
  {double incoming=1-key.EaseIn/100.0;yield return new(key,false,ToPoint(key.Time-(key.Time-previous.Time)/3,key.Value-(key.Value-previous.Value)*incoming/3));}
 }
 /// <summary>
 /// Nearest key within squared distance 50 (about 7 pixels).
 /// </summary>
 IwAnimationScalarKeyframe?HitKey(Point point)=>Keys.Where(key=>DistanceSquared(ToPoint(key.Time,key.Value),point)<=50).OrderBy(key=>DistanceSquared(ToPoint(key.Time,key.Value),point)).FirstOrDefault();
 /// <summary>
 /// Only the selected key's handles can be hit, within 8 pixels.
 /// </summary>
 TangentHandle?HitTangent(Point point)=>selectedKey is null?null:TangentHandles(selectedKey).Where(handle=>DistanceSquared(handle.Point,point)<=64).OrderBy(handle=>DistanceSquared(handle.Point,point)).FirstOrDefault();
 protected override void OnPointerPressed(PointerPressedEventArgs e)
 {
  base.OnPointerPressed(e);if(!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed||channel is null)return;Focus();var point=e.GetPosition(this);
  var key=HitKey(point);
  if(key!=null)
  {
   if(!editor.Selection.Allows(key))return;
   editor.RequestPause();
   // A plain double-click opens the key editor instead of starting a drag, so no timing edit
   // begins.
   SelectKey(key);if(e.ClickCount==2&&e.KeyModifiers==KeyModifiers.None)
   {editor.EditKeyframe(key);e.Handled=true;return;}
   draggingKey=key;
  }
  else
  {
   var handle=HitTangent(point);
   if(handle==null)return;
   if(!editor.Selection.Allows(handle.Key))return;
   editor.RequestPause();draggingTangentKey=handle.Key;draggingOutgoingTangent=handle.Outgoing;
  }
  // One timing edit spans the whole drag and is closed by EndEdit on release or CancelEdit on
  // cancel.
  editor.BeginTimingEdit(channel.Track);
  capturedPointer=e.Pointer;e.Pointer.Capture(this);e.Handled=true;
 }
 protected override void OnPointerMoved(PointerEventArgs e)
 {
  base.OnPointerMoved(e);var point=e.GetPosition(this);
  if(draggingKey!=null)
  {
   // After the move, the playhead seeks to the key's time as read back from the key itself.
   editor.MoveScalarKey(draggingKey,ToTime(point),ToValue(point));editor.Seek(draggingKey.Time);e.Handled=true;return;
  }
  if(draggingTangentKey!=null){SetDraggedTangent(point);e.Handled=true;return;}
  Cursor=HitKey(point)!=null?new Cursor(StandardCursorType.SizeAll):HitTangent(point)!=null?new Cursor(StandardCursorType.SizeNorthSouth):new Cursor(StandardCursorType.Arrow);
 }
 void SetDraggedTangent(Point point)
 {
  var key=draggingTangentKey!;
  var neighbor=draggingOutgoingTangent?key.OutgoingSegment?.EndKeyframe as IwAnimationScalarKeyframe:key.IncomingSegment?.StartKeyframe as IwAnimationScalarKeyframe;
  if(neighbor is null)return;
  double signedSpan=draggingOutgoingTangent?neighbor.Value-key.Value:key.Value-neighbor.Value;
  if(Math.Abs(signedSpan)<1e-12)return;
  // Inverts the TangentHandles formula: key 0, neighbour 10 and pointer value 2 give desired 0.6,
  // which sets ease 40.
  double desired=draggingOutgoingTangent?3*(ToValue(point)-key.Value)/signedSpan:3*(key.Value-ToValue(point))/signedSpan;
  editor.SetScalarTangent(key,draggingOutgoingTangent,100*(1-desired));
 }
 protected override void OnPointerReleased(PointerReleasedEventArgs e)
 {
  // Drag fields are cleared before capture is released, so the resulting capture-lost event finds
  // no drag and does not cancel the committed edit.
  base.OnPointerReleased(e);if(draggingKey==null&&draggingTangentKey==null)return;draggingKey=null;draggingTangentKey=null;capturedPointer=null;e.Pointer.Capture(null);editor.EndEdit();InvalidateVisual();e.Handled=true;
 }
 protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e){base.OnPointerCaptureLost(e);CancelDrag();}
 protected override void OnKeyDown(KeyEventArgs e)
 {
  // Selection is cleared only when the editor reports the key was deleted.
  base.OnKeyDown(e);if((e.Key==Key.Back||e.Key==Key.Delete)&&selectedKey!=null)
  {if(editor.DeleteScalarKey(selectedKey))SelectKey(null);e.Handled=true;}
 }
 void CancelDrag()
 {
  if(draggingKey==null&&draggingTangentKey==null)return;draggingKey=null;draggingTangentKey=null;capturedPointer?.Capture(null);capturedPointer=null;editor.CancelEdit();InvalidateVisual();
 }
 void DrawCentered(DrawingContext context,string value,Rect area){var text=Text(value,12);context.DrawText(text,new Point(area.Center.X-text.Width/2,area.Center.Y-text.Height/2));}
 /// <summary>
 /// Invariant culture keeps the grid labels' number format the same across locales.
 /// </summary>
 FormattedText Text(string value,double size)=>new(value,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,Typeface.Default,size,ForegroundBrush);
 static double DistanceSquared(Point a,Point b)=>(a.X-b.X)*(a.X-b.X)+(a.Y-b.Y)*(a.Y-b.Y);
}
