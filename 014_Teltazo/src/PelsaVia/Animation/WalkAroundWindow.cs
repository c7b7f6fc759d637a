/*
 * Runs an interactive walk-around camera mode: spinners for camera count and duration plus one
 * time row per camera feed a Settings record, and each edit rebuilds a WalkAroundAnimationCmd that
 * is shown as a live preview in the animation editor. The editor's time, playback state, selection
 * and viewport camera are captured at construction so that EndMode can put them back if the
 * command is not committed. BeginMode must run before previews appear, since UpdatePreview does
 * nothing until CurrentCommand exists. EndMode either executes the last valid preview or restores
 * the captured state, and then raises Ended.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PointerEventArgs = Avalonia.Input.PointerEventArgs;
using Teltazo.Cyborg3D.Animation;

namespace Teltazo.PelsaVia.Animation;

internal sealed class WalkAroundWindow : AbstractTopLevelInteractiveCommandMode
{
	private readonly AnimationEditor editor;
	private readonly PlatformContext context;
	private readonly IwCameraPose initial;
	private readonly double initialTime;
	private readonly AnimationEditor.PlaybackState initialPlayback;
	private readonly Guid[] initialSelection;
	private readonly Camera? viewportCamera;
	private readonly NumericUpDown count = new() { Name = "WalkAroundCameraCount", Minimum = 3, Maximum = 1_000, Increment = 1, Value = 4, FormatString = "0" };
	private readonly NumericUpDown duration = new() { Name = "WalkAroundDuration", Minimum = 0.1M, Maximum = 86_400, Increment = 1, FormatString = "0.###" };
	private readonly StackPanel rows = new() { Spacing = 10 };
	private readonly TextBlock error = new() { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };
	private readonly StackPanel panel = new() { Spacing = 12, Margin = new Avalonia.Thickness(6d) };
	private Settings settings;
	private WalkAroundAnimationCmd? preview;
	private IwVector3d? orbitCenter;
	private bool ended;
	private bool valid;
	private bool committed;

	internal event Action? Ended;
	internal bool Accepted => committed;

	internal WalkAroundWindow(AnimationEditor editor, PlatformContext context, IwCameraPose initial) : base(null)
	{
		this.editor = editor;
		this.context = context;
		this.initial = initial;
		initialTime = editor.Time;
		initialPlayback = editor.CapturePlaybackState();
		initialSelection = [.. editor.Selection.SelectedNodes.Select(node => node.UniqueGUID)];
		viewportCamera = Global.ActiveViewport?.Camera;
		// Lowers the minimum to the sequence length when that is under 0.1, so assigning the
		// length as the value below stays in range.
		duration.Minimum = Math.Min(0.1M, (decimal)editor.Sequence.Length);
		duration.Value = (decimal)editor.Sequence.Length;
		double seconds = (double)duration.Value!;
		// Default four cameras spread evenly over the sequence; with a length of 8 the times are
		// 0, 2, 4 and 6.
		settings = new(Angles: [0, 90, 180, 270], Times: [0, seconds / 4, seconds / 2, seconds * 3 / 4], seconds);
		panel.Children.Add(Field("Number of cameras", count));
		panel.Children.Add(Field("Duration (seconds)", duration));
		panel.Children.Add(rows);
		panel.Children.Add(error);
		count.ValueChanged += (_, _) =>
		{
			// Fractional counts are ignored, so the rows keep the old count and CanExecuteCommand
			// fails until the spinner matches Angles.Length again.
			if (count.Value is not { } value || value != decimal.Truncate(value)) return;
			// Regenerates evenly spaced angles and times and drops any hand-edited times; a count
			// of 3 with a duration of 6 gives angles 0, 120, 240 and times 0, 2, 4.
			settings = new([.. Enumerable.Range(0, (int)value).Select(i => 360.0 * i / (int)value)], [.. Enumerable.Range(0, (int)value).Select(i => settings.Duration * i / (int)value)], settings.Duration);
			RebuildRows();
			UpdatePreview();
		};
		duration.ValueChanged += (_, _) =>
		{
			if (duration.Value is not { } value) return;
			// Rescales every time by new/old duration: going from 8 to 10 turns 0, 2, 4, 6 into 0,
			// 2.5, 5, 7.5.
			settings = settings with { Times = [.. settings.Times.Select(t => t * (double)value / settings.Duration)], Duration = (double)value };
			RebuildRows();
			UpdatePreview();
		};
		RebuildRows();
	}

	private static Control Field(string label, Control value)
	{
		var grid = new Grid(){ColumnDefinitions=new ColumnDefinitions("*,120"),ColumnSpacing=8};
		grid.Children.Add(new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center});
		Grid.SetColumn(value,1);
		grid.Children.Add(value);
		return grid;
	}
	private void RebuildRows()
	{
		rows.Children.Clear();
		for(int c=0;c<settings.Angles.Length;c++)
		{
			// The loop variable is copied because each lambda below must capture its own row
			// index.
			int index=c;
			// The first row is disabled; generation and rescaling both leave index 0 at zero, so
			// the first camera stays at time zero.
			NumericUpDown time=new(){Minimum=0,Maximum=86_400,Increment=0.1M,Value=(decimal)settings.Times[c],FormatString="0.###", IsEnabled=c!=0};
			// Writes into the current Times array in place rather than building a new Settings.
			time.ValueChanged+=(_,_)=>{if(time.Value is { } value){settings.Times[index]=(double)value;UpdatePreview();}};
			rows.Children.Add(Field($"Camera {c+1} time (seconds)",time));
		}
	}
	public override void BeginMode()
	{
		CurrentCommand = new Parameters();
		GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);
		ShowPanel();
		UpdatePreview();
	}
	private void ShowPanel()
	{
		(panel.Parent as Panel)?.Children.Remove(panel);
		GlobalCore.UICallback.SetPropertyGridObject(this);
		var group = CurrentCommand!.AttachedUIComponent as WpfGroup;
		if(group?.Content is StackPanel stack)
			stack.Children.Add(panel);
	}
	private void UpdatePreview()
	{
		if(ended||CurrentCommand is null) return;
		var old=preview;
		try
		{
			// The old preview is run with the flag true, the same call EndMode makes before
			// executing, and preview is nulled only afterwards so the catch can tell whether it
			// was taken down.
			if(old!=null)
				editor.RunWalkAroundPreview(old,true);
			editor.SetCommandTime(0);
			preview=null;
			var command=WalkAroundAnimationCmd.Create(editor,context,initial,settings,orbitCenter);
			editor.RunWalkAroundPreview(command,false);
			preview=command;
			// Keeps the centre computed by the first successful build and passes it to every later
			// rebuild.
			orbitCenter=command.Center;
			valid=true;
			error.Text="";
		}
		catch(Exception exception) when(exception is InvalidDataException or ArgumentException or InvalidOperationException)
		{
			// Only when the old preview was taken down and no new one replaced it is the old one
			// run again and kept, so a bad edit leaves the last good preview on screen.
			if(old!=null&&preview is null)
			{
				editor.RunWalkAroundPreview(old,false);
				preview=old;
			}
			valid=false;
			error.Text=exception.Message;
		}
		if(preview is not null)
		{
			editor.EnableCameraFollowingForOperation();
			var track=editor.Sequence.CameraTrack;
			if(track is not null)
				editor.Selection.Select(track,SelectAction.ClearSelectionListFirst,false);
			editor.Seek(preview.Start,true);
		}
		GlobalCore.UICallback.RefreshObjectViewer();
		Global.RepaintAllViews();
	}
	public override bool DoesCommandModifyExistingObjects()=>false;
	public override bool CanExecuteCommand()
	{
		// Also demands that the spinners match the applied settings and that the captured context
		// is still open and not disposed.
		return !ended&&valid&&count.Value is {} countValue&&countValue==settings.Angles.Length&&duration.Value is {} durationValue&&(double)durationValue==settings.Duration&&ReferenceEquals(context,Global.OpenContext)&&!context.IsDisposed;
	}
	public override void AcceptAndPopCommandMode()
	{
		if(CanExecuteCommand())
			base.AcceptAndPopCommandMode();
	}
	public override void EndMode(bool cancelCommand = false)
	{
		// Guard making EndMode run once, whether it is reached via Close or through the command
		// controller.
		if(ended)
			return;
		if(preview!=null)
		{
			editor.RunWalkAroundPreview(preview,true);
			if(!cancelCommand&&valid)
				committed=editor.ExecuteCommand(preview);
		}
		if(!committed)
		{
			editor.RestorePlaybackState(initialPlayback);
			editor.Selection.Clear();
			foreach(var id in initialSelection)
				if(editor.Selection.Nodes.FirstOrDefault(node=>node.UniqueGUID==id) is {} node)
					editor.Selection.Select(node,SelectAction.ToggleSelection,false);
			editor.Seek(initialTime,false);
			// The viewport camera is reset to the initial pose only if the context, the camera
			// object and the active viewport are still the ones captured at construction.
			if(ReferenceEquals(context,Global.OpenContext)&&viewportCamera?.IsDisposed==false&&ReferenceEquals(viewportCamera,Global.ActiveViewport?.Camera)&&viewportCamera.CameraDefinition is {} camera)
				viewportCamera.CameraDefinition=initial.ToCamera(camera.AspectRatio);
		}
		else
		{
			editor.Selection.Select(editor.Sequence.CameraTrack,SelectAction.ClearSelectionListFirst,false);
			editor.Seek(preview!.Start,true);
		}
		ended=true;
		CurrentCommand?.Dispose();
		CurrentCommand=null;
		GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
		GlobalCore.UICallback.SetPropertyGridObject(null);
		Ended?.Invoke();
		GlobalCore.UICallback.RefreshObjectViewer();
		Global.RepaintAllViews();
	}
	public override void RestartMode()
	{
		if(!ended)
			ShowPanel();
	}
	/// <summary>
	/// Reports undo as handled so it has no effect while the mode is active.
	/// </summary>
	public override void Undo(out bool handled)=>handled=true;
	[UICommand(UICommandType.Method,"Delete Operation","Delete",Key.Delete,"Finish Walk Around before deleting scene objects")]
	public void DeleteObjectsOrSubObjects()
	{
	}
	internal sealed record Settings(double[] Angles,double[] Times,double Duration,bool Loop=true);
	/// <summary>
	/// Does nothing when executed; it supplies the UI group that ShowPanel adds the panel to, plus
	/// a read-only message.
	/// </summary>
	private sealed class Parameters : AbstractTopLevelCommand
	{
		internal Parameters():base(null){}
		public override string GetTypeName()=>"Walk Around";
		public override Uri GetURI()=>new(WalkAroundAnimationCmd.GetURI32Resource());
		protected override GeomCommandExecutionResult ExecuteInternal()=>GeomCommandExecutionResult.NoChange;
		[Param(Title = "Camera animation", Default = "Edit camera count, duration and times below. Cameras are evenly spaced around the model.", ControlFlags = ParameterControlTypes.ReadOnly)]
		public string Message{get=>GetValue<string>(nameof(Message));set=>SetValue(nameof(Message), value);}
	}
	internal void Close()
	{
		// When this mode is current, it is cancelled through the command stack; otherwise it is
		// ended directly as cancelled.
		if(ReferenceEquals(Global.CommandModeController.CurrentCommandMode,this))
			this.CancelAndPopCommandMode();
		else
			EndMode(true);
	}
}
