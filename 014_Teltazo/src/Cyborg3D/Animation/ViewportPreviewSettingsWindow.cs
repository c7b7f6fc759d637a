/*
 * Shows a modal dialog that edits frame rate, resolution mode and custom pixel size for a viewport
 * animation preview, with a live display of the resulting frame count and output size. Every
 * control change calls Refresh, which re-runs TryRead. TryRead builds a candidate
 * ViewportPreviewSettings, resolves it against the viewport size given to the constructor, and
 * writes the summary, output and error text as side effects. Create is enabled only while TryRead
 * succeeds. Clicking it re-reads the inputs, stores the result in Settings and closes the window
 * with that value as its dialog result.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.Cyborg3D.Animation
{
	/// <summary>Compact modal editor for the selectable animation-preview output settings.</summary>
	internal sealed class ViewportPreviewSettingsWindow : Window
	{
		private readonly ComboBox resolution = new() { Name = "PreviewResolution", HorizontalAlignment = HorizontalAlignment.Stretch };
		private readonly ComboBox frameRate = new() { Name = "PreviewFrameRate", ItemsSource = new[] { 30, 60 }, HorizontalAlignment = HorizontalAlignment.Stretch };
		private readonly TextBlock summary = new() { Name = "PreviewAnimationSummary", TextWrapping = TextWrapping.Wrap };
		private readonly NumericUpDown width = Number("PreviewWidth");
		private readonly NumericUpDown height = Number("PreviewHeight");
		private readonly TextBlock output = new() { Name = "PreviewOutputSize", TextWrapping = TextWrapping.Wrap };
		private readonly TextBlock error = new() { Name = "PreviewSettingsError", TextWrapping = TextWrapping.Wrap };
		/// <summary>
		/// Row wrapping the width and height inputs; its visibility is also the Custom-mode signal
		/// TryRead uses for the rounding note.
		/// </summary>
		private readonly Control custom;
		private readonly Button create = new() { Name = "CreateViewportPreview", Content = "Create Preview", IsDefault = true };
		/// <summary>
		/// Fixed at construction; duration is in seconds and, together with the chosen fps, sets
		/// the frame count.
		/// </summary>
		private readonly double viewportWidth, viewportHeight, duration;
		/// <summary>
		/// Assigned only by a successful Create click, so it stays null after Cancel.
		/// </summary>
		internal ViewportPreviewSettings Settings { get; private set; } = null!;

		internal int FramesPerSecond
		{
			// Throws instead of defaulting, so TryRead reports a missing selection as an ordinary
			// input error.
			get => frameRate.SelectedItem is int fps && fps is 30 or 60
				? fps : throw new InvalidDataException("Choose 30 or 60 frames per second.");
		}

		internal ViewportPreviewSettingsWindow(ViewportPreviewSettings settings, double viewportWidth,
			double viewportHeight, int framesPerSecond, double duration)
		{
			this.viewportWidth = viewportWidth;
			this.viewportHeight = viewportHeight;
			this.duration = duration;
			Title = "Animation Preview Settings";
			Width = 480;
			SizeToContent = SizeToContent.Height;
			CanResize = false;
			ShowInTaskbar = false;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			StackPanel panel = new() { Margin = new Thickness(16), Spacing = 12 };
			panel.Children.Add(summary);
			// Any incoming rate other than 60 is shown as 30, since those are the only two items.
			frameRate.SelectedItem = framesPerSecond == 60 ? 60 : 30;
			ToolTip.SetTip(frameRate, "Frame rate used to capture and play this preview. Does not change the animation duration or keyframe timing.");
			panel.Children.Add(Row("Frame rate (fps):", frameRate));
			resolution.ItemsSource = ViewportPreviewSettings.Choices;
			// An unlisted saved mode falls back to index 2, the Viewport ×½ entry.
			resolution.SelectedItem = ViewportPreviewSettings.Choices.FirstOrDefault(
				choice => choice.Mode == settings.Resolution) ?? ViewportPreviewSettings.Choices[2];
			panel.Children.Add(Row("Resolution:", resolution));
			width.Value = settings.Width;
			height.Value = settings.Height;
			Grid dimensions = new() { ColumnDefinitions = new ColumnDefinitions("*,24,*") };
			dimensions.Children.Add(width);
			TextBlock by = new() { Text = "×", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
			Grid.SetColumn(by, 1);
			dimensions.Children.Add(by);
			Grid.SetColumn(height, 2);
			dimensions.Children.Add(height);
			custom = Row("Custom pixels:", dimensions);
			panel.Children.Add(custom);
			panel.Children.Add(Row("Output:", output));
			panel.Children.Add(new TextBlock
			{
				Text = "Uses viewport shading. Your working viewport and final-render settings are unchanged.",
				TextWrapping = TextWrapping.Wrap
			});
			panel.Children.Add(error);
			StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
			Button cancel = new() { Name = "CancelViewportPreview", Content = "Cancel", IsCancel = true };
			cancel.Click += (_, _) => Close();
			// Create re-validates instead of relying on its enabled state, so Settings always
			// holds a candidate that passed Resolve.
			create.Click += (_, _) => { if (TryRead(out ViewportPreviewSettings value)) { Settings = value; Close(value); } };
			buttons.Children.Add(cancel);
			buttons.Children.Add(create);
			panel.Children.Add(buttons);
			Content = panel;
			resolution.SelectionChanged += (_, _) => Refresh();
			frameRate.SelectionChanged += (_, _) => Refresh();
			width.ValueChanged += (_, _) => Refresh();
			height.ValueChanged += (_, _) => Refresh();
			// This first call fills the summary, output and error text and sets Create's enabled
			// state before the window is shown.
			Refresh();
		}

		private void Refresh()
		{
			custom.IsVisible = resolution.SelectedItem is ViewportPreviewSettings.Choice choice
				&& choice.Mode == BlenderResolutionMode.Custom;
			// TryRead is called here as much for its side effects on the summary, output and error
			// text as for its result.
			create.IsEnabled = TryRead(out _);
		}

		private bool TryRead(out ViewportPreviewSettings value)
		{
			value = null!;
			try
			{
				int fps = FramesPerSecond;
				// The million-frame cap keeps the frame count inside int range. For example, 2.5
				// seconds at 30 fps gives ceil(75) + 1 = 76 frames.
				if (!double.IsFinite(duration) || duration <= 0 || duration * fps > 1_000_000)
					throw new InvalidDataException("The animation duration is invalid or produces too many preview frames.");
				int frames = checked((int)Math.Ceiling(duration * fps) + 1);
				summary.Text = $"{duration:0.###} seconds • {fps} fps • {frames} frames";
				ViewportPreviewSettings.Choice? choice = resolution.SelectedItem as ViewportPreviewSettings.Choice;
				// NumericUpDown values are nullable decimals; an empty box or a fractional value
				// is rejected here rather than truncated.
				if (choice is null || width.Value is not { } rawWidth || height.Value is not { } rawHeight
					|| rawWidth != Math.Truncate(rawWidth) || rawHeight != Math.Truncate(rawHeight))
				{
					throw new InvalidDataException("Enter whole-number pixel dimensions.");
				}
				// The candidate carries the custom width and height even in viewport modes, and
				// Resolve validates those too. Resolve throws InvalidDataException or
				// InvalidOperationException, and both are caught below.
				ViewportPreviewSettings candidate = new()
				{
					Resolution = choice.Mode,
					Width = (int)rawWidth,
					Height = (int)rawHeight
				};
				(int outputWidth, int outputHeight) = candidate.Resolve(viewportWidth, viewportHeight);
				output.Text = $"{outputWidth} × {outputHeight} pixels";
				// The note appears only in Custom mode when evening changed a size, e.g. 1281 ×
				// 720 becomes 1280 × 720.
				if (custom.IsVisible && (outputWidth != candidate.Width || outputHeight != candidate.Height))
					output.Text += " (rounded down to even dimensions for MP4)";
				error.IsVisible = false;
				value = candidate;
				return true;
			}
			catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or OverflowException)
			{
				// Replacing the output size keeps a failing input from still showing the previous
				// valid result.
				output.Text = "—";
				error.Text = exception.Message;
				error.IsVisible = true;
				return false;
			}
		}

		/// <summary>
		/// Minimum and maximum match Validate's 64 to 3840 range. Increment 2 keeps even values
		/// even when stepping, and format "0" hides decimals.
		/// </summary>
		private static NumericUpDown Number(string name) => new()
		{
			Name = name,
			Minimum = 64,
			Maximum = ViewportPreviewSettings.MaximumDimension,
			Increment = 2,
			FormatString = "0",
			HorizontalAlignment = HorizontalAlignment.Stretch
		};

		private static Control Row(string label, Control control)
		{
			// The fixed 104-pixel label column keeps every row's inputs aligned.
			Grid row = new() { ColumnDefinitions = new ColumnDefinitions("104,*"), ColumnSpacing = 8 };
			row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
			Grid.SetColumn(control, 1);
			row.Children.Add(control);
			return row;
		}
	}
}
