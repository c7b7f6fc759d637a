/*
 * Pushes checkbox changes from the advanced panel into the current selection command mode or SubD
 * edit object, and reacts to the static selection-changed event. Each handler looks up global
 * state when it runs, so it acts on whatever mode or object is current at that moment.
 */
#region

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
#nullable disable warnings

#endregion

namespace Teltazo.AvaloniaUI;
/// <summary>
/// Interaction logic for WpfAdvancedGroup.axaml
/// </summary>
public partial class WpfAdvancedGroup : WpfGroup
{
	public WpfAdvancedGroup()
	{
		InitializeComponent();
		SubCommands.AbstractExecutive.StaticSelectionChanged += () => UpdateSelectionChange();
	}

	public void UpdateSelectionChange()
	{
		VPGATopLevelObjects.VPGASubDSubObjectSelectionCmdMode cmdMode =
			VPGATopLevelObjects.Global.GetSelectionCmdMode() as VPGATopLevelObjects.VPGASubDSubObjectSelectionCmdMode;
		// Only the VPGASubDSubObjectSelectionCmdMode mode is handled; any other mode, or none,
		// returns here.
		if (cmdMode == null)
			return;

		_ = cmdMode.CreaseStrength;
	}

	public void SetDefaultCheckboxValues()
	{
	}

	void OnConstrainedToRefChanged(object sender, RoutedEventArgs e)
	{
		CheckBox checkbox = sender as CheckBox;
        VPGATopLevelObjects.AbsGeometricObject editObject = VPGATopLevelObjects.Global.OpenContext.GraphicObjContainer.EditObject;
        // A null or non-VPGASubDObject edit object fails this type test and is left unchanged.
        if (editObject is VPGATopLevelObjects.VPGASubDObject)
        {
            (editObject as VPGATopLevelObjects.VPGASubDObject).SubDExec.IsConstrainedToReferenceGeometry = (bool)checkbox.IsChecked;
        }

	}
	void OnConnectedConstrainedChanged(object sender, RoutedEventArgs e)
	{
		CheckBox checkbox = sender as CheckBox;

		VPGATopLevelObjects.VPGASubObjectSelectionCmdMode cmdMode =
			VPGATopLevelObjects.Global.GetSelectionCmdMode();
		if (cmdMode == null)
			return;

		// IsChecked is a nullable bool, so this cast expects the box to be either checked or
		// unchecked.
		cmdMode.ConnectedConstrainedSelection = (bool)checkbox.IsChecked;
	}

	void OnQuickMoveChanged(object sender, RoutedEventArgs e)
	{
		CheckBox checkbox = sender as CheckBox;

		VPGATopLevelObjects.VPGASubObjectSelectionCmdMode cmdMode =
			VPGATopLevelObjects.Global.GetSelectionCmdMode();
		if (checkbox == null || cmdMode == null)
			return;

		cmdMode.QuickMoveEnabled = (bool)checkbox.IsChecked;
	}

	void openFloater(ApplicationWindow floater)
	{
		// Owner is set before Show so the floater belongs to the main window; a result that is not
		// a Window leaves Owner null.
		floater.Owner = Teltazo.SolidsSharp.Core.GlobalCore.UICallback.GetMainWindow() as Window;
		floater.Show();
	}
}
