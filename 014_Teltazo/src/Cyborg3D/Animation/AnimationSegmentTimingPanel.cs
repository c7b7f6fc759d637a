/*
 * Shows the timing of the editor's current editing segment: read-only start and end times and an
 * editable duration. Editing the duration moves the segment's end keyframe to start plus duration
 * through ChangeTiming and MoveKeyframe, then Refresh reloads the values from the editor.
 * Invalid-data, argument and invalid-operation exceptions are shown in an orange-red line instead
 * of being rethrown. The updating flag stops Refresh's own writes from firing Apply and blocks
 * nested Refresh calls.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>Compact Properties controls for the selected segment's timing.</summary>
internal sealed class AnimationSegmentTimingPanel : StackPanel
{
	private readonly AnimationEditor editor;
	private readonly TextBlock start;
	private readonly TextBlock end;
	private readonly NumericUpDown duration;
	private readonly TextBlock error;
	private bool updating;

	internal AnimationSegmentTimingPanel(AnimationEditor editor)
	{
		this.editor = editor;
		Name = "AnimationSegmentTiming";
		Spacing = 8;
		Margin = new Avalonia.Thickness(6, 3, 6, 5);
		start = new TextBlock
		{
			Name = "AnimationSegmentStartTime",
			VerticalAlignment = VerticalAlignment.Center
		};
		end = new TextBlock
		{
			Name = "AnimationSegmentEndTime",
			VerticalAlignment = VerticalAlignment.Center
		};
		// The maximum is 86400 seconds (one day); Refresh replaces the minimum with one frame's
		// length.
		duration = new NumericUpDown
		{
			Name = "AnimationSegmentDuration",
			Minimum = 0,
			Maximum = 24 * 60 * 60,
			Increment = 0.1M,
			FormatString = "0.###",
			MinWidth = 0,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		error = new TextBlock
		{
			Foreground = Avalonia.Media.Brushes.OrangeRed,
			TextWrapping = Avalonia.Media.TextWrapping.Wrap,
			IsVisible = false
		};
		Add("Start time (seconds)", start);
		Add("Duration (seconds)", duration);
		Add("End time (seconds)", end);
		Children.Add(error);
		duration.ValueChanged += (_, _) =>
		{
			// The panel is disabled when editing isn't allowed, so values arriving then are
			// ignored, as is an emptied box with a null value.
			if (!updating && duration.IsEffectivelyEnabled && duration.Value is { } value)
				Apply((double)value);
		};
		Refresh();
	}

	/// <summary>
	/// Puts the label in an auto-sized column and the control in the remaining width.
	/// </summary>
	private void Add(string label, Control value)
	{
		var row = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,*"),
			ColumnSpacing = 5
		};
		var title = new TextBlock { Text = label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
		row.Children.Add(title);
		Grid.SetColumn(value, 1);
		row.Children.Add(value);
		Children.Add(row);
	}

	private void Apply(double seconds)
	{
		var segment = editor.EditingSegment;
		// Needs an end keyframe and edit permission; otherwise the change is silently dropped.
		if (segment?.EndKeyframe is not { } key || !AnimationEditCommand.CanEdit(editor))
			return;
		try
		{
			// Example: a start of 2 s and a duration of 1.5 s moves the end keyframe to 3.5 s
			// inside the track's timing change.
			editor.ChangeTiming(segment.Track, () => editor.MoveKeyframe(key, segment.Start + seconds));
			error.Text = "";
			error.IsVisible = false;
		}
		catch (Exception ex) when (ex is System.IO.InvalidDataException or ArgumentException or InvalidOperationException)
		{
			error.Text = ex.Message;
			error.IsVisible = true;
		}
		// Runs after success and failure alike, so a rejected duration is replaced by the editor's
		// actual value.
		Refresh();
	}

	internal void Refresh()
	{
		// Prevents re-entry while values are being written.
		if (updating)
			return;
		updating = true;
		try
		{
			var segment = editor.EditingSegment;
			// A segment missing either keyframe hides the panel.
			IsVisible = segment is { StartKeyframe: not null, EndKeyframe: not null };
			IsEnabled = IsVisible && AnimationEditCommand.CanEdit(editor);
			if (!IsVisible)
				return;
			start.Text = $"{segment!.Start:0.###}";
			end.Text = $"{segment.End:0.###}";
			// Example: at 24 fps the minimum is 1/24 ≈ 0.0417 s, so the duration can't go below
			// one frame.
			duration.Minimum = (decimal)(1d / editor.Sequence.FramesPerSecond);
			duration.Value = (decimal)segment.Duration;
		}
		finally
		{
			updating = false;
		}
	}
}
