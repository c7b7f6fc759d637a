/*
 * Builds a side panel of controls for creating, selecting and editing the camera keyframes of the
 * sequence held by an AnimationEditor. Buttons, check boxes and number boxes pass user actions
 * straight to the editor. The editor's Changed event runs Refresh, which rewrites every control
 * from the editor's current state. While Refresh runs, the updating flag is set so that the change
 * events raised by those writes are not sent back to the editor as user edits. Dispose
 * unsubscribes from Changed and disposes the nested up-vector and morph panels.
 */
using Teltazo.VPGATopLevelObjects.Animation;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.VPGATopLevelObjects;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

public sealed partial class CameraAnimationTools : UserControl, IDisposable
{
	private readonly AnimationEditor editor;
	private readonly CameraMorphTools morphTools;
	private readonly CameraUpTools upTools;
	private readonly CameraUpVectorEditor upVector;
	private readonly TextBlock linkedView = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap };
	/// <summary>
	/// True only while Refresh is writing control values; every change handler and Edit return
	/// early while it is set.
	/// </summary>
	private bool updating;
	private readonly CheckBox preview, showPoints;
	/// <summary>
	/// Filled by Point in X, Y, Z order, so index 0 is X and index 2 is Z.
	/// </summary>
	private readonly NumericUpDown[] eye = new NumericUpDown[3], lookAt = new NumericUpDown[3];
	private readonly NumericUpDown duration, time, easeIn, easeOut;
	private readonly AnimationEaseDurationRow easeInRow, easeOutRow;
	private readonly ComboBox path, keys;
	private readonly StackPanel fields;
	private readonly Button initial, capture, discardDraft, inspect, editPoints, replace;
	/// <summary>
	/// The list currently bound to the key selector, kept so Refresh can compare by value and
	/// replace the bound items only when a label or id changes.
	/// </summary>
	private List<KeyChoice> choices = new();

	public CameraAnimationTools(AnimationEditor editor)
	{
		this.editor = editor;
		var panel = new StackPanel { Spacing = 5 };
		upTools = new CameraUpTools(editor);
		panel.Children.Add(upTools);
		morphTools = new CameraMorphTools(editor);
		panel.Children.Add(morphTools);

		panel.Children.Add(new TextBlock { Text = "Camera", FontWeight = FontWeight.SemiBold });
		// Setting the initial camera is only enabled by Refresh while the sequence has no camera
		// keys.
		initial = AnimationToolsPanel.Button(UIAnimationCommands.SetInitialCamera, () => editor.RequestCameraCapture(CameraCaptureKind.Initial));
		initial.Name = "SetInitialCamera";
		panel.Children.Add(initial);
		capture = AnimationToolsPanel.Button(UIAnimationCommands.SetCameraKeyframe, () => editor.RequestCameraCapture(CameraCaptureKind.AtPlayhead));
		capture.Name = "SetCameraKeyframe";
		panel.Children.Add(capture);
		discardDraft = AnimationToolsPanel.Button(UIAnimationCommands.DiscardCameraDraft, editor.DiscardCameraDraft);
		panel.Children.Add(discardDraft);
		panel.Children.Add(new TextBlock { Text = "Move camera → choose time → set keyframe", TextWrapping = TextWrapping.Wrap, FontSize = 11 });
		preview = new CheckBox {
			Name = "CameraPreviewOnScrub",
			Content = "Preview while dragging", FontSize = 11
		};
		ToolTip.SetTip(preview, "Releasing the playhead always applies the selected time. Enable this to also preview during the drag.");
		AnimationCommandUI.Appearance(preview, UIAnimationCommands.PreviewOnScrub, false);
		// Playback is paused before the preview mode changes.
		preview.IsCheckedChanged += (_, _) => {
			if (!updating) { editor.RequestPause(); editor.SetCameraScrubPreview(preview.IsChecked == true); }
		};
		panel.Children.Add(preview);
		showPoints = new CheckBox { Name = "ShowCameraPoints", Content = "Show camera points / path", FontSize = 11 };
		AnimationCommandUI.Appearance(showPoints, UIAnimationCommands.ShowPaths, false);
		showPoints.IsCheckedChanged += (_, _) => {
			if (!updating) editor.SetShowCameraPoints(showPoints.IsChecked == true);
		};
		panel.Children.Add(showPoints);
		inspect = AnimationToolsPanel.Button(UIAnimationCommands.InspectCameraPath, () => editor.InspectCameraPath(!editor.InspectingCameraPath));
		inspect.Name = "InspectCameraPath";
		panel.Children.Add(inspect);
		editPoints = AnimationToolsPanel.Button(UIAnimationCommands.EditCameraPoints, editor.EditCameraPointsIn3D);
		editPoints.Name = "EditCameraPoints3D";
		panel.Children.Add(editPoints);
		// The minimum is one frame, so at 30 frames per second the shortest length is about 0.033
		// s; 86400 is one day in seconds.
		duration = Number("AnimationDuration", 1.0 / editor.Sequence.FramesPerSecond, 86400, 1);
		duration.ValueChanged += (_, _) => {
			if (!updating && duration.Value is { } value) editor.SetSequenceLength((double)value);
		};
		panel.Children.Add(Field("Duration (s)", duration));
		keys = new ComboBox { Name = "CameraKeySelector", HorizontalAlignment = HorizontalAlignment.Stretch };
		ToolTip.SetTip(keys, "Select a camera keyframe to edit. Camera nodes are also selectable on the timeline.");
		keys.SelectionChanged += (_, _) => {
			if (!updating && keys.SelectedItem is KeyChoice choice) {
				editor.RequestPause();
				// Looks the key up again by Id, so if no key has that Id any more, null is passed.
				editor.SelectCameraKey(editor.Sequence.CameraKeys.FirstOrDefault(k => k.Id == choice.Id));
			}
		};
		panel.Children.Add(keys);
		panel.Children.Add(linkedView);
		fields = new StackPanel { Spacing = 5 };
		time = Number("CameraKeyTime", 0, 86400, 0.1m);
		easeIn = Number("CameraEaseIn", 0, 100, 5m); easeOut = Number("CameraEaseOut", 0, 100, 5m);
		ToolTip.SetTip(easeIn, "Slow down while arriving at this camera view."); ToolTip.SetTip(easeOut, "Start slowly when leaving this camera view.");
		fields.Children.Add(Field("Time (s)", time));
		easeInRow = new AnimationEaseDurationRow("Arrive", easeIn);
		easeOutRow = new AnimationEaseDurationRow("Depart", easeOut);
		fields.Children.Add(easeInRow); fields.Children.Add(easeOutRow);
		// Time changes go through MoveCameraKey instead of setting the key's time directly. A
		// cleared box counts as 0.
		time.ValueChanged += (_, _) => Edit(k => editor.MoveCameraKey(k, (double)time.Value.GetValueOrDefault()));
		easeIn.ValueChanged += (_, _) => Edit(k => k.EaseIn = (double)easeIn.Value.GetValueOrDefault());
		easeOut.ValueChanged += (_, _) => Edit(k => k.EaseOut = (double)easeOut.Value.GetValueOrDefault());

		// The chosen text is stored as the key's PathToNext value, so these strings must match the
		// values the key and Refresh use; Refresh falls back to "Linear".
		path = new ComboBox { Name = "CameraPath", ItemsSource = new[] { "Linear", "3D spline" },
			HorizontalAlignment = HorizontalAlignment.Stretch };
		ToolTip.SetTip(path, "Camera-position path from this node to the next. The spline passes through the saved positions; equal views hold still.");
		path.SelectionChanged += (_, _) => {
			if (!updating && path.SelectedItem is string value)
				Edit(k => k.PathToNext = value);
		};
		fields.Children.Add(Field("Path to next", path));
		var show = AnimationToolsPanel.Button(UIAnimationCommands.ShowKeyframeView, editor.ShowCameraKeyView);
		show.Name = "ShowCameraKeyView";
		fields.Children.Add(show);
		replace = AnimationToolsPanel.Button(UIAnimationCommands.ReplaceKeyframeView, () => editor.RequestCameraCapture(CameraCaptureKind.ReplaceSelected));
		replace.Name = "ReplaceCameraKeyView";
		fields.Children.Add(replace);
		fields.Children.Add(AnimationToolsPanel.Button(UIAnimationCommands.DeleteCameraKeyframe, editor.DeleteCameraKey));
		var pointFields = new StackPanel { Spacing = 4 };
		// Falls back to "cm" when there is no open context or it has no unit abbreviation.
		var unit = Global.OpenContext?.ModelUnitsAbreviation ?? "cm";
		pointFields.Children.Add(new TextBlock { Text = $"World coordinates ({unit})", FontSize = 11 });
		Point("Eye · cyan", "CameraEye", eye, true, "#29B6C8");
		Point("Look-at · amber", "CameraLookAt", lookAt, false, "#CB8D18");
		pointFields.Children.Add(new TextBlock {
			Text = "Moving the eye keeps its look-at point fixed. Moving look-at keeps the eye fixed.",
			FontSize = 11, TextWrapping = TextWrapping.Wrap
		});
		fields.Children.Add(new Expander { Header = "Edit eye / look-at points",
			Content = pointFields, IsExpanded = true, HorizontalAlignment = HorizontalAlignment.Stretch});
		// The up vector is applied through SetCameraUpVector, with each component limited to ±1e6.
		upVector = new CameraUpVectorEditor("CameraKeyUp", editor.SetCameraUpVector,
			"Apply up vector", "World-space direction; its length does not matter. Camera eye and look-at stay fixed.", 1e6m);
		var upPanel = new StackPanel { Spacing = 4 };
		upPanel.Children.Add(new TextBlock { Text = "Saved camera up (world XYZ). Animated between views using their easing. Switch the animation to Animated to edit.", TextWrapping = TextWrapping.Wrap, FontSize = 11 });
		upPanel.Children.Add(upVector);
		fields.Children.Add(new Expander { Header = "Edit camera up vector", Content = upPanel, HorizontalAlignment = HorizontalAlignment.Stretch });

		panel.Children.Add(fields);
		Content = panel;
		AnimationSelectionMenu.Attach(panel, () => editor);
		// Subscribing and then refreshing once fills the controls with the current state before
		// the panel is shown.
		editor.Changed += Refresh;
		Refresh();

		// Creates a stretched number box; the double limits are converted to decimal, and "0.##"
		// shows at most two decimals.
		NumericUpDown Number(string name, double min, double max, decimal step) => new() {
			Name = name, Minimum = (decimal)min, Maximum = (decimal)max,
			Increment = step, FormatString = "0.##", MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch
		};
		Control Field(string label, Control control)
		{
			// Two columns: an 85-pixel label column and the rest for the control.
			var grid = new Grid { ColumnDefinitions = new("85,*"), ColumnSpacing = 3 };
			grid.Children.Add(new TextBlock { Text = label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
			Grid.SetColumn(control, 1); grid.Children.Add(control);
			return grid;
		}
		// Applies one change to the selected key: it does nothing during Refresh or with no key
		// selected, otherwise it pauses playback, turns on camera following, runs the change
		// inside ChangeTiming for the key's track, and previews the camera if scrub preview is on.
		void Edit(Action<IwCameraKeyframe> edit)
		{
			if (updating || editor.SelectedCameraKey is not { } key) return;
			editor.RequestPause();
			editor.EnableCameraFollowingForOperation();
			editor.ChangeTiming(key.Track, () => edit(key));
			if (editor.PreviewCameraOnScrub) editor.PreviewCamera();
		}
		void Point(string title, string prefix, NumericUpDown[] numbers, bool isEye, string color)
		{
			pointFields.Children.Add(new TextBlock { Text = title, FontSize = 11, Foreground = new SolidColorBrush(Color.Parse(color)) });
			for (var i = 0; i < 3; i++)
			{
				// Box names are the prefix plus the axis letter, such as "CameraEyeX", with a
				// range of ±1e15 and six shown decimals.
				var number = Number($"{prefix}{"XYZ"[i]}", -1e15, 1e15, 0.1m);
				number.FormatString = "0.######";
				numbers[i] = number;
				number.ValueChanged += (_, _) => {
					// All three boxes must exist and hold values, since the whole point is sent as
					// one vector; a cleared box sends nothing.
					if (updating || numbers.Any(n => n is null || !n.Value.HasValue)) return;
					editor.SetCameraPoint(isEye, new IwCameraVector(
						(double)numbers[0].Value!.Value,
						(double)numbers[1].Value!.Value,
						(double)numbers[2].Value!.Value));
				};
				pointFields.Children.Add(Field("XYZ"[i].ToString(), number));
			}
		}
	}

	/// <summary>
	/// Copies the editor state into every control, inside updating so the writes do not raise
	/// edits; the finally block clears the flag even if a write throws.
	/// </summary>
	void Refresh()
	{
		updating = true;
		try
		{
			// The two capture buttons and the replace button are disabled while the camera path is
			// being inspected, whatever the command allows.
			initial.IsEnabled = CaptureCameraAnimationCmd.CanExecute(editor, CameraCaptureKind.Initial)
				&& editor.Sequence.CameraKeys.Count == 0 && !editor.InspectingCameraPath;
			capture.IsEnabled = CaptureCameraAnimationCmd.CanExecute(editor, CameraCaptureKind.AtPlayhead)
				&& !editor.InspectingCameraPath;
			replace.IsEnabled = CaptureCameraAnimationCmd.CanExecute(editor, CameraCaptureKind.ReplaceSelected)
				&& !editor.InspectingCameraPath;
			// Inspect stays enabled during inspection even with no keys, so the user can still
			// return from it.
			inspect.IsEnabled = editor.Sequence.CameraKeys.Count > 0 || editor.InspectingCameraPath;
			editPoints.IsEnabled = editor.Sequence.CameraKeys.Count > 0;
			AnimationCommandUI.Appearance(editPoints, editor.EditingCameraPoints
				? UIAnimationCommands.FinishCameraPoints : UIAnimationCommands.EditCameraPoints, false);
			AnimationCommandUI.Appearance(inspect, editor.InspectingCameraPath
				? UIAnimationCommands.ReturnFromInspection : UIAnimationCommands.InspectCameraPath, false);
			showPoints.IsChecked = editor.ShowCameraPoints;
			// The playhead time is shown with up to two decimals, so 1.234 s reads "Set keyframe
			// at 1.23 s".
			capture.Content = editor.HasPendingCameraView
				? $"Set moved view at {editor.Time:0.##} s"
				: $"Set keyframe at {editor.Time:0.##} s";
			ToolTip.SetTip(capture, editor.HasPendingCameraView
				? "Capture the moved camera view retained before scrubbing, or your latest camera adjustment."
				: "Capture the current camera at the playhead.");
			discardDraft.IsVisible = editor.HasPendingCameraView;
			preview.IsEnabled = editor.Sequence.CameraKeys.Count > 0;
			preview.IsChecked = editor.PreviewCameraOnScrub;
			duration.Value = (decimal)editor.Sequence.Length;
			// Each label is the linked view's name, or "Camera n" with a 1-based index, plus the
			// key time; for example, an unlinked third key at 4 s reads "Camera 3 · 4 s".
			var nextChoices = editor.Sequence.CameraKeys.Select((k, i) => {
				var id = k.Id;
				return new KeyChoice(id, $"{k.Composition?.Name ?? $"Camera {i + 1}"} · {k.Time:0.##} s");
			}).ToList();
			// Record equality compares Id and Label, so a key whose time or name changed produces
			// a new list and rebinds the selector.
			if (!choices.SequenceEqual(nextChoices)) { choices = nextChoices; keys.ItemsSource = choices; }
			keys.IsVisible = choices.Count > 0;
			var key = editor.SelectedCameraKey;
			linkedView.IsVisible = key?.Composition is not null;
			linkedView.Text = key?.Composition is { } view
				? $"Linked view: {view.Name}. Camera edits update all uses of this view."
				: "";
			replace.Content = key?.Composition is null ? "Replace keyframe view" : "Update linked saved view";
			ToolTip.SetTip(replace, key?.Composition is null
				? "Replace this camera keyframe with the current viewport."
				: $"Update {key.Composition.Name}; all camera nodes linked to it use the new composition.");
			// Selects the entry matching the selected key, or clears the selection when no key is
			// selected or none matches.
			keys.SelectedItem = choices.FirstOrDefault(k => k.Id == key?.Id);
			fields.IsVisible = key is not null;
			fields.IsEnabled = AnimationEditCommand.CanEdit(editor);
			time.Value = (decimal)(key?.Time ?? 0);
			// With no key, the fields are hidden and these boxes fall back to 20.
			easeIn.Value = (decimal)(key?.EaseIn ?? 20);
			easeOut.Value = (decimal)(key?.EaseOut ?? 20);
			easeInRow.Refresh(new[] { key?.IncomingSegment }, false);
			easeOutRow.Refresh(new[] { key?.OutgoingSegment }, true);
			path.SelectedItem = key?.PathToNext ?? "Linear";
			// With no selected key, the eye and look-at boxes show the default vector.
			var eyePoint = key?.View.Eye ?? default;
			var lookAtPoint = key?.View.LookAt ?? default;
			// With no key, the up editor shows (0, 1, 0).
			upVector.SetVector(key?.View.Up ?? new IwCameraVector(0, 1, 0));
			// The up vector can only be edited while the sequence has no CameraUpLock.
			upVector.IsEnabled = editor.Sequence.CameraUpLock is null;
			eye[0].Value = (decimal)eyePoint.X; eye[1].Value = (decimal)eyePoint.Y; eye[2].Value = (decimal)eyePoint.Z;
			lookAt[0].Value = (decimal)lookAtPoint.X; lookAt[1].Value = (decimal)lookAtPoint.Y; lookAt[2].Value = (decimal)lookAtPoint.Z;
		}
		finally { updating = false; }
	}
	/// <summary>
	/// Removes the Changed handler so the editor no longer calls Refresh on this panel.
	/// </summary>
	public void Dispose()
	{
		editor.Changed -= Refresh;
		morphTools.Dispose();
		upTools.Dispose();
	}
	/// <summary>
	/// ToString returns Label so that the combo box shows the label text.
	/// </summary>
	private sealed record KeyChoice(Guid Id, string Label) { public override string ToString() => Label; }
}
