/*
 * Shows interpolation controls for the animation editor's selected path segments: a title, an
 * optional scope line, an interpolation combo box, optional help text, buttons that convert
 * tracks, and a handle-reset button. Refresh reads the editor's selected segments and tracks and
 * switches between segment wording and track wording. It then maps the segments' shared
 * position-path value to a combo row. Picking a row passes that row's label to
 * SetSegmentPathBlend, and the updating flag keeps Refresh's own changes to the combo from being
 * sent back. Only the constructor calls Refresh here, so it has to be called from outside whenever
 * the selection changes.
 */
using System.Linq;
using Avalonia.Controls;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>Compact Properties controls for the selected animation segment.</summary>
internal sealed class AnimationSegmentPanel : StackPanel
{
	/// <summary>
	/// Combo rows for segment mode; Refresh shows a "Tangent" path under this label here and under
	/// "Bézier" in track mode.
	/// </summary>
	private static readonly string[] SegmentChoices = ["Linear", "NURBS", "Tangent", "Step"];
	/// <summary>
	/// Combo rows for track mode; Refresh swaps between these two arrays by reference.
	/// </summary>
	private static readonly string[] TrackChoices = ["Linear", "NURBS", "Bézier", "Step"];
	private readonly AnimationEditor editor;
	private readonly TextBlock title;
	private readonly ComboBox blend;
	private readonly TextBlock scope;
	private readonly TextBlock help;
	private readonly StackPanel trackCommands;
	private readonly Button reset;
	/// <summary>
	/// True only while Refresh runs, so selection changes caused by setting ItemsSource or
	/// SelectedItem are not forwarded to the editor.
	/// </summary>
	private bool updating;

	internal AnimationSegmentPanel(AnimationEditor editor, bool showExplanation = true)
	{
		this.editor = editor;
		Name = "AnimationSegmentProperties";
		Spacing = 8;
		Margin = new Avalonia.Thickness(6, 3, 6, 5);
		title = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold };
		// This three-item list is never one of the choice arrays, so the first Refresh that finds
		// a selection replaces it.
		blend = new()
		{
			Name = "AnimationSegmentBlend",
			ItemsSource = new[] { "Linear", "Tangent", "Step" },
			PlaceholderText = "Custom interpolation",
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
		};
		scope = new TextBlock { FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
		help = new TextBlock { FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
		Children.Add(title);
		// Without the explanation, scope and help are still created and updated by Refresh but
		// never displayed.
		if (showExplanation)
			Children.Add(scope);
		Children.Add(blend);
		if (showExplanation)
			Children.Add(help);
		trackCommands = new() { Spacing = 7 };
		var makeNurbs = AnimationCommandUI.Button(
			UIAnimationCommands.MakeNurbs,
			editor.MakeSelectedTracksNurbs,
			canExecute: () => MakeNurbsAnimationCmd.CanExecute(editor));
		makeNurbs.Name = "MakeAnimationTracksNurbs";
		var makeBezier = AnimationCommandUI.Button(
			UIAnimationCommands.MakeBezier,
			editor.MakeSelectedTracksBezier,
			canExecute: () => MakeBezierAnimationCmd.CanExecute(editor));
		makeBezier.Name = "MakeAnimationTracksBezier";
		trackCommands.Children.Add(makeNurbs);
		trackCommands.Children.Add(makeBezier);
		Children.Add(trackCommands);
		reset = AnimationCommandUI.Button(
			UIAnimationCommands.ResetHandles,
			editor.ResetSegmentPathHandles,
			canExecute: () => ResetHandlesAnimationCmd.CanExecute(editor));
		reset.Name = "ResetAnimationSegmentHandles";
		Children.Add(reset);
		// The first Refresh that finds selected segments overwrites this tooltip with its own
		// text.
		ToolTip.SetTip(blend, "Linear connects the endpoints directly. Tangent joins adjacent path segments smoothly. Step holds the start value until the next keyframe.");
		blend.SelectionChanged += (_, _) =>
		{
			// Sends the displayed label, such as "NURBS" or "Bézier", not the PositionPath value
			// that Refresh matched.
			if (!updating && blend.SelectedItem is string choice)
				editor.SetSegmentPathBlend(choice);
		};
		Refresh();
	}

	internal void Refresh()
	{
		updating = true;
		try
		{
			var segments = editor.SelectedPathSegments;
			// With no segments the panel hides and the rest is skipped; the finally block still
			// clears updating.
			IsVisible = segments.Count > 0;
			if (!IsVisible)
				return;
			int trackCount = editor.SelectedPathTracks.Count;
			bool trackMode = trackCount > 0;
			trackCommands.IsVisible = trackMode;
			title.Text = trackMode ? "Track paths" : "Segment path";
			var choices = trackMode ? TrackChoices : SegmentChoices;
			// Assigns only when the mode changes, so a refresh in the same mode keeps the same
			// items list.
			if (!ReferenceEquals(blend.ItemsSource, choices))
				blend.ItemsSource = choices;
			// Example: paths "Linear", "Linear" and "Tangent" give two distinct values, so uniform
			// is null, no row is selected and the "Custom interpolation" placeholder shows.
			var representations = segments.Select(s => s.PositionPath).Distinct().ToArray();
			// Mixed mode has no single combo row to match.
			string? uniform = representations.Length == 1 ? representations[0] : null;
			// Example: a single segment from 1.5 to 3.25 shows "1.5–3.25 s".
			scope.Text = trackMode
				? $"{trackCount} track(s) · {segments.Count} segment(s)"
				: segments.Count == 1
					? $"{segments[0].Start:0.##}–{segments[0].End:0.##} s"
					: $"{segments.Count} selected segments";
			// Path values differ from the labels: "3D spline" maps to NURBS and "Constant" to
			// Step. Mixed selections or unlisted values select nothing.
			blend.SelectedItem = uniform switch
			{
				"Linear" => "Linear",
				"3D spline" => "NURBS",
				"Tangent" => trackMode ? "Bézier" : "Tangent",
				"Constant" => "Step",
				_ => null
			};
			// True if any segment is Tangent, even in a mixed selection; it decides both the help
			// text and whether reset is shown.
			bool editable = segments.Any(s => s.PositionPath == "Tangent");
			ToolTip.SetTip(blend, "NURBS uses automatic smooth interpolation. Bézier/Tangent exposes editable control handles. Step holds until the next keyframe.");
			// The first match wins, so editable outranks every uniform value.
			help.Text = editable
				? "Pick a Bézier handle at a keyframe in the viewport and move its gizmo to shape the curve."
				: uniform == "Linear"
					? "Straight between each pair of keyframes."
					: uniform == "Constant"
						? "Hold each value, then jump at the next keyframe."
						: uniform == "3D spline"
							? "Smooth position interpolation through the keyframes. Move a keyframe to reshape the path."
							: trackMode
								? "Choose Bézier to edit control handles along the selected tracks."
								: "Click the path to move its endpoints together, or choose Tangent to edit its handles.";
			reset.IsVisible = editable;
		}
		finally
		{
			updating = false;
		}
	}
}
