/*
 * Shows numeric fields for the keyframe being edited and writes each change back through the
 * editor. Refresh fills the fields from the keyframe and shows only the rows that fit its type
 * (scalar, object transform or camera), with the updating flag set. While that flag is set,
 * ValueChanged events do not call Apply. Apply changes the keyframe, shows any rejected edit in
 * the error text, then always calls Refresh so the fields match the stored values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class AnimationKeyframePanel:StackPanel
{readonly AnimationEditor editor;bool updating;readonly Dictionary<string,NumericUpDown> numbers=new();
 readonly TextBlock error=new() { Foreground=Brushes.OrangeRed,TextWrapping=Avalonia.Media.TextWrapping.Wrap};
 internal AnimationKeyframePanel(AnimationEditor editor){this.editor=editor;Name="AnimationKeyframeProperties";Spacing=8;Margin=new Thickness(6,3,6,5);Children.Add(new TextBlock { Text = "Edit keyframe",FontWeight=FontWeight.SemiBold});Add("Time","Time (seconds)",0,86400);
  // Scale fields have a minimum of 1e-6, so a scale of zero or below cannot be typed. Time is
  // limited to 0 through 86400 seconds.
  Add("Transparency","Transparency (%)",0,100);numbers["Transparency"].Name="ObjectKeyframeTransparency";numbers["Transparency"].FormatString="0.##";ToolTip.SetTip(numbers["Transparency"],"0% preserves the material; 50% is see-through; 100% excludes the object from rendering. Interpolates between object keyframes without modifying the saved material.");Add("Value","Value",-1e12,1e12);foreach(string label in new[]{"Position","Scale","Rotation","Eye","Target"})foreach(string axis in new[]{"X","Y","Z"})Add(label+axis,label+" "+axis+(label=="Rotation"?" (degrees)":""),label=="Scale"?1e-6:-1e12,1e12);
  Children.Add(error);Refresh();}
 void Add(string id,string label,double min=-1e12,double max=1e12)
 {
  var number=new NumericUpDown{ Name="AnimationKey"+id,Minimum=(decimal)min,Maximum=(decimal)max,Increment=id=="Time"?0.1m:1m,FormatString="0.###",MinWidth=0,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Stretch};
  var grid=new Grid{ColumnDefinitions=new("Auto,*"),ColumnSpacing=5};grid.Children.Add(new TextBlock { Text = label,FontSize=11,VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center});Grid.SetColumn(number,1);grid.Children.Add(number);Children.Add(grid);numbers.Add(id,number);
  // The change is ignored while Refresh is filling the fields and when the field is cleared to
  // null.
  number.ValueChanged+=(_,_)=>{if(!updating)if(number.Value!=null)Apply(id);};
 }
 /// <summary>
 /// A field with no value reads as 0.
 /// </summary>
 double Number(string id)=>(double)(numbers[id].Value??0);
 IwCameraVector Vector(string id)=>new(Number(id+"X"),Number(id+"Y"),Number(id+"Z"));
 void Apply(string id)
 {
  IwAnimationKeyframe? key=editor.EditingKeyframe;if(key==null||!AnimationEditCommand.CanEdit(editor))return;
  // Rotation fields are converted from degrees to a quaternion. Each angle times pi/360 is half
  // the angle in radians. For example, RotationX=90 gives rx=pi/4 and Rotation=(0.707,0,0,0.707),
  // which Refresh reads back as 90. Transparency is stored as a fraction, so 50% becomes 0.5. For
  // a scalar key, any field other than Time sets the value and keeps the key's time. Only the
  // three caught exception types are shown in the error text; any other exception propagates.
  try {
   // Time edits go through ChangeTiming on the key's track; the other edits go through Change or a
   // dedicated setter.
   if(id=="Time")editor.ChangeTiming(key.Track,()=>editor.MoveKeyframe(key,Number(id)));
   else if(id=="Transparency"&&key is IwObjectTransformKeyframe objectTransparency)editor.SetObjectKeyframeTransparency(objectTransparency,Number(id)/100);
   else if(key is IwAnimationScalarKeyframe scalar)editor.ChangeTiming(key.Track,()=>editor.MoveScalarKey(scalar,scalar.Time,Number("Value")));
   else if(key is IwObjectTransformKeyframe obj){var pose=obj.Pose;if(id.StartsWith("Position"))pose=pose with{ Translation=Vector("Position")};else if(id.StartsWith("Scale"))pose=pose with{ Scale=Vector("Scale")};else{double rx=Number("RotationX")*Math.PI/360,ry=Number("RotationY")*Math.PI/360,rz=Number("RotationZ")*Math.PI/360;double sx=Math.Sin(rx),cx=Math.Cos(rx),sy=Math.Sin(ry),cy=Math.Cos(ry),sz=Math.Sin(rz),cz=Math.Cos(rz);pose=pose with{ Rotation=new((sx*cy*cz)-(cx*sy*sz),(cx*sy*cz)+(sx*cy*sz),(cx*cy*sz)-(sx*sy*cz),(cx*cy*cz)+(sx*sy*sz))};}pose.Validate();editor.Change(()=>obj.Pose=pose);}else if(key is IwCameraKeyframe camera){var pose=camera.View.WithPoints(Vector("Eye"),Vector("Target"));editor.Change(()=>editor.SetCameraKeyView(camera,pose));}error.Text="";editor.Seek(key.Time,true);
  }catch(Exception e) when(e is InvalidDataException or ArgumentException or InvalidOperationException) { error.Text=e.Message;}
  Refresh();
 }
 internal void Refresh()
 {
  // Values are clamped to the control's own Minimum and Maximum, so out-of-range data shows as the
  // nearest limit.
  void Set(string id,double value)=>numbers[id].Value=(decimal)Math.Clamp(value,(double)numbers[id].Minimum,(double)numbers[id].Maximum);
  void SetVector(string id,IwCameraVector v){Set(id+"X",v.X);Set(id+"Y",v.Y);Set(id+"Z",v.Z);}
  updating=true;try {var key=editor.EditingKeyframe;IsVisible=key is not null;IsEnabled=key is not null&&AnimationEditCommand.CanEdit(editor);
   if(key==null)return;
   // Each field's row is its parent grid. Time is always shown; the other rows depend on the
   // keyframe type.
   foreach(var pair in numbers){var name=pair.Key;var number=pair.Value;((Control)number.Parent!).IsVisible=name=="Time"||(key is IwAnimationScalarKeyframe&&name=="Value")||(key is IwObjectTransformKeyframe&&(name=="Transparency"||name.StartsWith("Position")||name.StartsWith("Scale")||name.StartsWith("Rotation")))||(key is IwCameraKeyframe&&(name.StartsWith("Eye")||name.StartsWith("Target")));}
   // Converts the quaternion back to X, Y and Z degrees, matching the order used in Apply. The
   // asin input is clamped to -1..1 so that rounding cannot produce NaN. Transparency is shown
   // times 100.
   Set("Time",key.Time);if(key is IwAnimationScalarKeyframe scalar)Set("Value",scalar.Value);if(key is IwObjectTransformKeyframe obj){Set("Transparency",obj.Transparency*100);SetVector("Position",obj.Pose.Translation);SetVector("Scale",obj.Pose.Scale);var q=obj.Pose.Rotation;Set("RotationX",Math.Atan2(2*(q.W*q.X+q.Y*q.Z),1-2*(q.X*q.X+q.Y*q.Y))*180/Math.PI);Set("RotationY",Math.Asin(Math.Clamp(2*(q.W*q.Y-q.Z*q.X),-1,1))*180/Math.PI);Set("RotationZ",Math.Atan2(2*(q.W*q.Z+q.X*q.Y),1-2*(q.Y*q.Y+q.Z*q.Z))*180/Math.PI);}if(key is IwCameraKeyframe camera){SetVector("Eye",camera.View.Eye);SetVector("Target",camera.View.LookAt);}}
  finally{updating=false;}
 }
}
