/*
 * A modal dialog lists previously imported SolidWorks objects that are no longer available, and
 * gives each one a choice of Do nothing, Hide or Delete. The per-object combo boxes are stored by
 * object id. The Apply-to-all buttons and Decisions both read or write those same boxes. AskAsync
 * shows the dialog over an owner window. It completes with the id-to-action map on Import, or null
 * on Cancel import.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

internal sealed class SolidworksUnavailableWindow : Window
{
	/// <summary>
	/// Holds one combo box per object id. A repeated ObjectId in the input makes Add throw while
	/// the window is being built.
	/// </summary>
	private readonly Dictionary<Guid, ComboBox> choices = new();

	internal SolidworksUnavailableWindow(
		string documentTitle,
		IReadOnlyList<SolidworksUnavailableObject> objects)
	{
		Title = "Unavailable SolidWorks objects";
		Width = 820;
		Height = 520;
		MinWidth = 520;
		MinHeight = 300;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		var rows = new StackPanel { Spacing = 8 };
		foreach (SolidworksUnavailableObject item in objects)
		{
			// The selected index is cast straight to SolidworksUnavailableAction in Decisions, so
			// this item order sets the mapping: 0 is Do nothing, 1 is Hide, 2 is Delete.
			var choice = new ComboBox
			{
				ItemsSource = new[] { "Do nothing", "Hide", "Delete" },
				SelectedIndex = 0,
				Width = 135
			};
			choices.Add(item.ObjectId, choice);
			var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,150") };
			row.Children.Add(new TextBlock
			{
				Text = item.Name,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 0, 12, 0)
			});
			Grid.SetColumn(choice, 1);
			row.Children.Add(choice);
			rows.Children.Add(row);
		}
		var bulk = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		bulk.Children.Add(new TextBlock { Text = "Apply to all:", VerticalAlignment = VerticalAlignment.Center });
		foreach ((string name, int action) in new[] { ("Do nothing", 0), ("Hide", 1), ("Delete", 2) })
		{
			var apply = new Button { Content = name };
			// Each handler captures its own action, because the foreach deconstruction makes fresh
			// variables on every pass.
			apply.Click += (_, _) =>
			{
				foreach (ComboBox item in choices.Values)
				{
					item.SelectedIndex = action;
				}
			};
			bulk.Children.Add(apply);
		}
		var accept = new Button { Content = "Import", IsDefault = true };
		var cancel = new Button { Content = "Cancel import", IsCancel = true };
		// Import returns the current choices. Cancel returns null, which tells callers to abandon
		// the import.
		accept.Click += (_, _) => Close(Decisions());
		cancel.Click += (_, _) => Close(null);
		var buttons = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Spacing = 12
		};
		buttons.Children.Add(cancel);
		buttons.Children.Add(accept);
		// The rows are the explanation text, the bulk-action bar, the scrolling object list that
		// fills the leftover height, and the buttons.
		var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), Margin = new Thickness(20), RowSpacing = 16 };
		layout.Children.Add(new TextBlock
		{
			Text = $"{objects.Count} previously imported objects are no longer available in {documentTitle}. " +
				"They may be hidden, suppressed, or removed. Choose an action for each object. " +
				"Do nothing keeps its existing geometry and visibility.",
			TextWrapping = TextWrapping.Wrap
		});
		Grid.SetRow(bulk, 1);
		layout.Children.Add(bulk);
		var scroll = new ScrollViewer { Content = rows };
		Grid.SetRow(scroll, 2);
		layout.Children.Add(scroll);
		Grid.SetRow(buttons, 3);
		layout.Children.Add(buttons);
		Content = layout;
	}

	internal Dictionary<Guid, SolidworksUnavailableAction> Decisions()
	{
		// With no objects this returns an empty map, not null.
		return choices.ToDictionary(item => item.Key, item => (SolidworksUnavailableAction)item.Value.SelectedIndex);
	}

	internal static Task<Dictionary<Guid, SolidworksUnavailableAction>?> AskAsync(
		Window owner,
		string documentTitle,
		IReadOnlyList<SolidworksUnavailableObject> objects)
	{
		return new SolidworksUnavailableWindow(documentTitle, objects).ShowDialog<Dictionary<Guid, SolidworksUnavailableAction>?>(owner);
	}
}
