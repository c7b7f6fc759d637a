/*
 * Builds the tool panel for defining a scene camera, with a start button while the definition is
 * inactive and a field panel while it is active. Each field's change handler pushes its value into
 * the CameraDefinition. The definition's Changed event runs Refresh, which writes the definition's
 * state back into the fields. The updating flag stays set during Refresh so those writes are not
 * sent back as edits. Dispose detaches Refresh from Changed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>Tool fields for the generic scene-camera definition operation.</summary>
internal sealed partial class CameraDefinitionTools : UserControl,IDisposable{
	/// <summary>
	/// Index 0 means a free up vector, and index i above 0 maps to Directions[i-1]. The order must
	/// match Directions and the axis names used in Refresh.
	/// </summary>
	private static readonly string[] UpChoices=["Free up vector","Lock +Y","Lock +Z","Lock +X","Lock −Y","Lock −Z","Lock −X"];
	private static readonly IwCameraVector[] Directions=[ new(0,1,0),new(0,0,1),new(1,0,0),new(0,-1,0),new(0,0,-1),new(-1,0,0) ];
	private readonly CameraDefinition definition;
	private readonly StackPanel fields;
	private readonly Button start, inspect;
	private readonly NumericUpDown distance;
	private readonly NumericUpDown height;
	private readonly TextBlock heightLabel;
	private readonly CheckBox heightLock;
	private readonly CheckBox locked;
	private readonly ComboBox up;
	private readonly CameraUpVectorEditor eye;
	private readonly CameraUpVectorEditor target;
	private readonly TextBox name;
	/// <summary>
	/// True only while Refresh assigns control values. Every change handler checks it and ignores
	/// those programmatic changes.
	/// </summary>
	private bool updating;
	/// <summary>
	/// Holds the Active value from the previous Refresh, so the name box is filled only when the
	/// definition turns active. Later refreshes leave the typed name alone.
	/// </summary>
	private bool wasActive;
	internal CameraDefinitionTools(CameraDefinition definition,Action? create=null){
		heightLabel=new TextBlock{FontSize=11};
		heightLock=new CheckBox
		{
			Content="Keep eye height",
			Name="DefineCameraLockHeight",
			FontSize=11
		};
		locked=new CheckBox
		{
			Content="Lock distance when dragging",
			Name="DefineCameraLockDistance",
			FontSize=11
		};
		up=new ComboBox
		{
			Name="DefineCameraUp",
			ItemsSource=UpChoices,
			HorizontalAlignment=HorizontalAlignment.Left
		};
		name=new TextBox
		{
			Name="DefineCameraName",
			PlaceholderText="Camera view name"
		};
		this.definition=definition;var root=new StackPanel{Spacing=4};
		// Uses the caller's create action when one is given, otherwise definition.Start. The label
		// depends on whether this is a scene camera.
		start=AnimationToolsPanel.Button(definition.IsSceneCamera?
			UIAnimationCommands.CreateCamera:UIAnimationCommands.DefineCamera,
			create??definition.Start);
		start.Name="DefineCamera";
		root.Children.Add(start);
		fields=new StackPanel{Spacing=4};
		fields.Children.Add(new TextBlock{Text="Define camera",FontWeight=FontWeight.SemiBold});
		fields.Children.Add(name);
		fields.Children.Add(locked);
		ToolTip.SetTip(locked,
			"Dragging the eye orbits the fixed target at this distance. "+
			"Zoom and the distance field deliberately set a new radius.");
		locked.IsCheckedChanged+=(_,_)=>{
			if(!updating) definition.LockDistance=locked.IsChecked==true;
		};
		distance=new NumericUpDown
		{
			Name="DefineCameraDistance",
			Minimum=.000001m,
			Maximum=1000000000000000m,
			Increment=1m,
			FormatString="0.######",
			HorizontalAlignment=HorizontalAlignment.Left
		};
		fields.Children.Add(new TextBlock
		{
			Text="Eye–target distance (model units)",
			FontSize=11
		});
		fields.Children.Add(distance);
		ToolTip.SetTip(distance,
			"Moves the target along the viewing direction; the eye stays fixed. "+
			"This sets a new distance even when locked.");
		distance.ValueChanged+=(_,_)=>{
			if(!updating&&distance.Value!=null) definition.SetDistance((double)distance.Value.Value);
		};
		fields.Children.Add(up);
		up.SelectionChanged+=(_,_)=>{
			// Index 0 clears the lock, and indexes 1 to 6 lock to the matching Directions entry.
			// Index 7, the custom entry, fails the bound check, so the existing custom lock is
			// kept. An index of -1 also passes null.
			if(!updating&&up.SelectedIndex<=Directions.Length)
				definition.SetUpLock(up.SelectedIndex>0?Directions[up.SelectedIndex-1]:null);
		};
		fields.Children.Add(heightLock);
		ToolTip.SetTip(heightLock,
			"Walk around the model at a fixed eye height. "+
			"Height follows the chosen up axis (+Y when up is free). "+
			"Zoom still changes distance.");
		heightLock.IsCheckedChanged+=(_,_)=>{
			if(!updating) definition.SetHeightLock(heightLock.IsChecked==true);
		};
		fields.Children.Add(heightLabel);
		height=new NumericUpDown
		{
			Name="DefineCameraHeight",
			Minimum=-1000000000000000m,
			Maximum=1000000000000000m,
			Increment=1m,
			FormatString="0.######",
			HorizontalAlignment=HorizontalAlignment.Left
		};
		height.ValueChanged+=(_,_)=>{
			if(!updating&&height.Value!=null) definition.SetHeight((double)height.Value.Value);
		};
		fields.Children.Add(height);
		// Each click flips the definition's Inspecting state, and Refresh then relabels the
		// button.
		inspect=AnimationToolsPanel.Button(UIAnimationCommands.EditCameraPoints,()=>definition.Inspect(!definition.Inspecting));
		inspect.Name="DefineCameraInspect";
		fields.Children.Add(inspect);
		eye=new CameraUpVectorEditor("DefineEye",
			p=>definition.MovePoint(true,p),
			"Move eye",
			"World coordinates. With distance locked, the eye moves on a sphere about the fixed target.",
			1000000000000000m);
		target=new CameraUpVectorEditor("DefineTarget",
			p=>definition.MovePoint(false,p),
			"Move target",
			"World coordinates. Unlock distance to move the target freely with the eye fixed.",
			1000000000000000m);
		fields.Children.Add(new Expander{Header="Eye XYZ",Content=eye,HorizontalAlignment=HorizontalAlignment.Left});
		fields.Children.Add(new Expander{Header="Target XYZ",Content=target,HorizontalAlignment=HorizontalAlignment.Left});
		// Saves with the text in the name box, passing false as Accept's second argument.
		var save=AnimationToolsPanel.Button(definition.IsSceneCamera?
			UIAnimationCommands.SaveCamera:UIAnimationCommands.SaveCameraView,()=>definition.Accept(name.Text,false));
		save.Name="SaveDefinedCamera";
		fields.Children.Add(save);
		fields.Children.Add(AnimationToolsPanel.Button(UIAnimationCommands.CancelCameraDefinition,definition.Cancel));
		root.Children.Add(fields);Content=root;definition.Changed+=Refresh;Refresh();
	}
	private void Refresh(){
		updating=true;
		// The finally block clears updating even if a refresh step throws, so later user edits are
		// not silently dropped.
		try{
			start.IsVisible=!definition.Active;fields.IsVisible=definition.Active;
			if(definition.Active&&!wasActive)name.Text=definition.DraftName??"";
			wasActive=definition.Active;
			// When inactive, only the visibility is updated and the hidden fields keep stale
			// values.
			if(!definition.Active)return;
			locked.IsChecked=definition.LockDistance;
			distance.Value=(decimal)definition.Pose.TargetDistance;
			heightLock.IsChecked=definition.LockHeight;
			height.Value=(decimal)definition.Height;
			// Matches the lock against Directions within a squared-length tolerance of 1e-12. For
			// example, an up lock of (0,0,1) matches index 1, which selects combo entry 2, "Lock
			// +Z". With no lock, selected is -1, which selects entry 0.
			int selected=definition.UpLock is {} direction?
				Array.FindIndex(Directions,d=>(d-direction).LengthSquared()<1e-12):-1;
			bool custom=definition.UpLock!=null&&selected<0;
			// A lock that matches no listed axis adds an eighth choice at index 7 so the combo can
			// display it.
			up.ItemsSource=custom?[.. UpChoices,"Custom animation up"]:UpChoices;
			up.SelectedIndex=custom?7:selected+1;
			// With a free up vector the height axis is reported as +Y.
			string axis=custom?"custom up":selected>=0?(new[]{"+Y","+Z","+X","−Y","−Z","−X"})[selected]:"+Y";
			heightLabel.Text="Eye height along "+axis+" (model units)";
			inspect.Content=definition.Inspecting?"Preview camera / navigate":"Edit points in 3D";
			eye.SetVector(definition.Pose.Eye);target.SetVector(definition.Pose.LookAt);
		}finally{updating=false;}
	}
	/// <summary>
	/// Unsubscribes so the definition no longer keeps this control alive or refreshes it after
	/// disposal.
	/// </summary>
	public void Dispose() => definition.Changed-=Refresh;
}
