/*
 * Forwards edge-style UI events to the view model held in DataContext, sending smooth or crease
 * commands when toggles are checked or Return is pressed in the fillet distance field.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.Cyborg3D;

public partial class EdgeStyleControl : UserControl
{
	public EdgeStyleControl()
	{
		InitializeComponent();
	}
	/// <summary>
	/// Null when DataContext is unset or another type, so the handlers then do nothing.
	/// </summary>
	private EdgeStyleViewModel? ViewModel => DataContext as EdgeStyleViewModel;

	private void smoothButton_Checked(object? sender, RoutedEventArgs e)
	{
		ViewModel?.SendSetSmoothCommand();
	}

	private void creaseButton_Checked(object? sender, RoutedEventArgs e)
	{
		ViewModel?.SendSetCreaseCommand();
	}

	private void filletDistance_KeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.Return)
		{
			ViewModel?.SendSetCreaseCommand();
		}
	}

	private void filletCheckbox_Click(object? sender, RoutedEventArgs e)
	{

	}
}
