/*
 * Lists the container's animations in a combo box and renames the current one from a text box. The
 * caller supplies callbacks for selecting, creating and reporting status. Refresh rebuilds the
 * list from the container. It returns early when the list, the names, the selected index and the
 * shown animation all match the last pass. Otherwise it sets the updating flag while it
 * repopulates, so the selection handler does not call select. Compact mode shows only the combo
 * box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class AnimationLibraryPanel:UserControl
{readonly AnimationContainer container;readonly Func<IwAnimationSequence> current;
 readonly ComboBox choices;readonly TextBox name;bool updating;
 /// <summary>
 /// listed holds the animations in the same order as the combo box items, so an item's index finds
 /// its animation.
 /// </summary>
 IwAnimationSequence[] listed=[];string[] listedNames=[];IwAnimationSequence shown;
 internal AnimationLibraryPanel(AnimationContainer container,Func<IwAnimationSequence> current,Action<IwAnimationSequence> select,Action create,Action<string> status,bool compact=false)
 {
  this.container=container;this.current=current;
  var panel=new StackPanel();panel.Spacing=5;
  if(!compact)panel.Children.Add(new TextBlock { Text = "Scene animations",FontWeight=FontWeight.SemiBold});
  choices = new() { Name = "AnimationSequenceSelector",HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Stretch};
  ToolTip.SetTip(choices,"Select the animation to edit. Use New Animation in the ribbon to create or import one.");
  panel.Children.Add(choices);
  // The index is checked against listed, so a cleared or stale selection never calls select.
  choices.SelectionChanged+=(_,_)=>{if(!updating&&choices.SelectedIndex>=0&&choices.SelectedIndex<listed.Length)select(listed[choices.SelectedIndex]);};
  name = new()
  { Name="AnimationSequenceName",PlaceholderText="Animation name", MaxLength=500};
  if(!compact)panel.Children.Add(name);
  var grid=new Grid{ColumnDefinitions=new("*,*"),ColumnSpacing=4};
  var newItem=AnimationToolsPanel.Button(UIAnimationCommands.NewAnimation,create,null);newItem.Name="NewAnimationSequence";
  var rename=AnimationToolsPanel.Button(UIAnimationCommands.RenameAnimation,()=>{try{container.RenameAnimation(current(),name.Text);Refresh();status("Animation renamed. Save the scene to retain it.");}catch(ArgumentException e){status(e.Message);}},null);rename.Name="RenameAnimationSequence";
  // Pressing Enter renames in the same way as the rename button. A name that throws
  // ArgumentException is reported through status instead.
  name.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){try{container.RenameAnimation(current(),name.Text);Refresh();status("Animation renamed. Save the scene to retain it.");}catch(ArgumentException ex){status(ex.Message);}e.Handled=true;}};
  grid.Children.Add(newItem);Grid.SetColumn(rename,1);grid.Children.Add(rename);if(!compact)panel.Children.Add(grid);
  if(!compact)panel.Children.Add(new TextBlock { Text = "Animations save with the scene.",FontSize=11,Opacity=.7});
  Content=panel;Refresh();
 }
 internal void Refresh()
 {
  var sequences=container.Animations.ToArray();
  var labels=sequences.Select(a=>a.Name).ToArray();
  // If the current animation is not in the container, IndexOf returns -1 and the combo box shows
  // no selection.
  var active=current();int index=Array.IndexOf(sequences,active);
  // The early return skips resetting ItemsSource and the name text when nothing has changed, so an
  // unchanged list is not rebuilt.
  if(listed.SequenceEqual(sequences)&&listedNames.SequenceEqual(labels)&&choices.SelectedIndex==index&&Equals(shown,active))return;
  updating=true;try{listed=sequences;listedNames=labels;choices.ItemsSource=labels;choices.SelectedIndex=index;name.Text=active?.Name??"";shown=active;}
  finally{updating=false;}
 }
}
