/*
 * Builds a panel of six filter toggle buttons and four selection-tool buttons that drive the
 * editor's animation selection. Each filter command sets editor.Selection.Filter and then calls
 * Refresh. Refresh syncs every button's checked state, shows the tools and the count only while a
 * filter other than None is active, and rewrites the count text. The command bindings belong to
 * one collection that Dispose tears down, and after disposal the filter commands report that they
 * cannot execute.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using System.Windows.Input;
using Teltazo.Cyborg3D.Animation;

namespace Teltazo.PelsaVia.Animation;

/// <summary>Animation selection filters and selection tools.</summary>
internal sealed class AnimationSelectionPanel : StackPanel, IDisposable
{
	private readonly AnimationEditor editor;
	private readonly CommandBindingCollection bindings;
	/// <summary>
	/// Filter-to-button map used by Refresh, whose Count also sets each new filter's grid cell, so
	/// the order of AddFilter calls fixes the layout.
	/// </summary>
	private readonly Dictionary<AnimationSelectionFilter, VPGAButton> buttons = new();
	/// <summary>
	/// Row 0 holds the label spanning all four columns and row 1 holds the four tool buttons.
	/// </summary>
	private readonly Grid tools = new() { ColumnDefinitions = new("48,48,48,48"), RowDefinitions = new("23,44") };
	private readonly TextBlock count = new() { Margin = new(0, 0, 0, 3), FontSize = 11 };
	/// <summary>
	/// Read by the CanExecute handlers, so commands routed after Dispose report as unavailable.
	/// </summary>
	private bool disposed;

	internal AnimationSelectionPanel(AnimationEditor editor)
	{
		this.editor = editor;
		Name = "AnimationTypeSelection";
		Margin = new(5, 0, 0, 0);
		bindings = new(this);
		// Two button rows are needed because six filters at four per row fill rows 1 and 2.
		Grid filters = new() { ColumnDefinitions = new("48,48,48,48"), RowDefinitions = new("23,44,44") };
		Label filterLabel = new() { Content = "Selection Filters:", Padding = new(0) };
		Grid.SetColumnSpan(filterLabel, 4);
		filters.Children.Add(filterLabel);
		AddFilter(filters, AnimationSelectionFilter.Tracks, "Tracks", UIAnimationCommands.FilterTracks);
		AddFilter(filters, AnimationSelectionFilter.Channels, "Channels", UIAnimationCommands.FilterChannels);
		AddFilter(filters, AnimationSelectionFilter.Keyframes, "Keyframes", UIAnimationCommands.FilterKeyframes);
		AddFilter(filters, AnimationSelectionFilter.Segments, "Segments", UIAnimationCommands.FilterSegments);
		AddFilter(filters, AnimationSelectionFilter.All, "All", UIAnimationCommands.FilterAll);
		AddFilter(filters, AnimationSelectionFilter.Scene, "SceneObjects", UIAnimationCommands.FilterObjects);
		Children.Add(filters);
		Label toolLabel = new() { Content = "Selection Tools:", Padding = new(0) };
		Grid.SetColumnSpan(toolLabel, 4);
		tools.Children.Add(toolLabel);
		AddTool(0, "SelectAllAnimation", UIAnimationCommands.SelectAll, editor.Selection.SelectAll);
		AddTool(1, "InvertAnimationSelection", UIAnimationCommands.InvertSelection, editor.Selection.Invert);
		AddTool(2, "HideAnimationSelection", UIAnimationCommands.HideSelection, editor.HideAnimationSelection);
		AddTool(3, "ShowAllAnimation", UIAnimationCommands.ShowAllItems, editor.ShowAllAnimationNodes);
		Children.Add(tools);
		Children.Add(count);
		// Sets the initial checked states, visibility and count once all buttons exist.
		Refresh();
	}

	private void AddFilter(Grid grid, AnimationSelectionFilter value, string name, UiCommand command)
	{
		// CanExecute marks the query handled and pushes the checked state to the source when it is
		// a checkable parameter; for any other source the `as` cast yields null.
		bindings.Add(new CommandBinding(command, (_, _) => { editor.Selection.Filter = value; Refresh(); },
				(_, args) =>
				{
					args.Handled = true;
					args.CanExecute = !disposed && IsEffectivelyEnabled;
					ICheckableCommandParameter parameter = args.Source as ICheckableCommandParameter;
					CheckableCommandState.SetHandled(parameter);
					CheckableCommandState.SetIsChecked(parameter, editor.Selection.Filter == value);
				}));
		VPGAButton button = new() { Name = "AnimationFilter" + name, Width = 32, Height = 32, Command = command };
		UiCommand theme = command;
		// The command's theme is applied on theme change, on attach to the visual tree, and
		// immediately, so the icon matches whichever variant is current.
		button.ActualThemeVariantChanged += (_, _) => theme.ApplyColorTheme(button.ActualThemeVariant ==
				Avalonia.Styling.ThemeVariant.Dark ? UIColorThemeType.Dark : UIColorThemeType.Light);
		button.AttachedToVisualTree += (_, _) => theme.ApplyColorTheme(button.ActualThemeVariant ==
				Avalonia.Styling.ThemeVariant.Dark ? UIColorThemeType.Dark : UIColorThemeType.Light);
		theme.ApplyColorTheme(button.ActualThemeVariant ==
				Avalonia.Styling.ThemeVariant.Dark ? UIColorThemeType.Dark : UIColorThemeType.Light);
		AutomationProperties.SetName(button, command.Label);
		// With four filters already added, the fifth (All) lands at row 2, column 0 and the sixth
		// at row 2, column 1.
		Grid.SetRow(button, 1 + buttons.Count / 4);
		Grid.SetColumn(button, buttons.Count % 4);
		grid.Children.Add(button);
		buttons.Add(value, button);
	}

	private void AddTool(int column, string name, UiCommand command, Action action)
	{
		Button button = AnimationCommandUI.Button(command, action, name);
		// 32-pixel buttons inside 48-pixel columns leave a gap between neighbours.
		button.Width = button.Height = 32;
		button.Padding = new(0);
		Grid.SetColumn(button, column);
		Grid.SetRow(button, 1);
		tools.Children.Add(button);
	}

	public void Dispose()
	{
		disposed = true;
		bindings.Dispose();
	}

	internal void Refresh()
	{
		foreach ((AnimationSelectionFilter value, VPGAButton button) in buttons)
			button.IsChecked = editor.Selection.Filter == value;
		// With filter None, both the tools and the count are hidden.
		tools.IsVisible = count.IsVisible = editor.Selection.Filter != AnimationSelectionFilter.None;
		int total = editor.Selection.Count;
		// Singular wording only for exactly one item; zero uses the plural form.
		count.Text = total == 1 ? "1 animation item selected" : $"{total} animation items selected";
	}
}
