/*
 * Opens the alignment window at a start position supplied by the shared UI callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
#nullable disable warnings

namespace Teltazo.AvaloniaUI;
/// <summary>
/// Interaction logic for WpfAlignmentWindow.axaml
/// </summary>
public partial class WpfAlignmentWindow : ApplicationWindow
{
	public WpfAlignmentWindow()
	{
		InitializeComponent();
		// The position is set after InitializeComponent so these values come after the loaded
		// markup.
		Left = GlobalCore.UICallback.NewWindowLeft();
		Top = GlobalCore.UICallback.NewWindowTop();
	}
}
