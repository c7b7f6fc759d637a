/*
 * Event handlers for a fixed-point editor group zero some of its X, Y or Z position fields. Each
 * handler then calls UpdateCommandIfInvalid on the CreateSketchFixPointConstraintCmd held in
 * DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI;

public partial class WpfFixedPointGroup : WpfGroup
{
	public WpfFixedPointGroup()
	{
		InitializeComponent();
		// The constructor hides the Z field, its label and the plane action, so only X and Y are
		// edited here.
		ZPosition.IsVisible = false;
		ZLabel.IsVisible = false;
		MoveToPlane.IsVisible = false;
	}

	private void MovePointToOrigin(object sender, RoutedEventArgs e)
	{
		XPosition.Value = 0;
		YPosition.Value = 0;
		ZPosition.Value = 0;
		// Expects DataContext to be a CreateSketchFixPointConstraintCmd.
		var parametrisedCmd = this.DataContext as CreateSketchFixPointConstraintCmd;
		parametrisedCmd.UpdateCommandIfInvalid();
	}

	private void MovePointToXAxis(object sender, RoutedEventArgs e)
	{
		// Moving onto the X axis zeroes only Y, so (3, 5) becomes (3, 0).
		YPosition.Value = 0;
		var parametrisedCmd = this.DataContext as CreateSketchFixPointConstraintCmd;
		parametrisedCmd.UpdateCommandIfInvalid();
	}

	private void MovePointToYAxis(object sender, RoutedEventArgs e)
	{
		// Zeroes only X, so (3, 5) becomes (0, 5).
		XPosition.Value = 0;
		var parametrisedCmd = this.DataContext as CreateSketchFixPointConstraintCmd;
		parametrisedCmd.UpdateCommandIfInvalid();
	}

	private void MovePointToPlane(object sender, RoutedEventArgs e)
	{
		ZPosition.Value = 0;
		var parametrisedCmd = this.DataContext as CreateSketchFixPointConstraintCmd;
		parametrisedCmd.UpdateCommandIfInvalid();
	}

	private void UpdateFixedPoint(object sender, RoutedEventArgs e)
	{
		var parametrisedCmd = this.DataContext as CreateSketchFixPointConstraintCmd;
		parametrisedCmd.UpdateCommandIfInvalid();
	}
}
