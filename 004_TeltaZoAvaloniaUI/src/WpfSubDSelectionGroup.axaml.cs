/*
 * A settings panel for sub-division selection that fills its toggles, combo boxes and level value
 * from the current edit object, that object's parent container command and the active selection
 * command mode. The constructor resets the controls and subscribes to the static selection-changed
 * event. Change handlers write the user's choices back into the edit object's executive or the
 * current mode. Other handlers only show or hide panels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;

namespace Teltazo.AvaloniaUI
{
	public partial class WpfSubDSelectionGroup : WpfGroup
	{
		public WpfSubDSelectionGroup()
		{
			// This must run before the reset, because the reset writes to named controls that this
			// call creates.
			InitializeComponent();

			ResetDialogValuesOfSubdSelectionGroup();
			// The event is static, so it keeps a reference to this group for as long as the
			// subscription stays.
			AbstractExecutive.StaticSelectionChanged += UpdateSelectionChange;
		}

		/// <summary>
		/// Clears the toggles first and then overwrites them from live state. With no edit object,
		/// soft selection stays unchecked.
		/// </summary>
		public void ResetDialogValuesOfSubdSelectionGroup()
		{
			ContinuousToggleButton.IsChecked = false;
			StopLoopAtCornerToggle.IsChecked = false;
			UsePaintCheck.IsChecked = false;
			ScaleByGroupsCheck.IsChecked = false;
			FrontFacingSelectionToggle.IsChecked = false;
			CopyModeCheck.IsChecked = false;
			ConstrainedMoveCheck.IsChecked = false;
			ScaleByGroupsCheck.IsChecked = false;
			RevEngCheckboxes.IsVisible = false;

			bool localSoftSelection = false;
			AbsGeometricObject editObject = Global.OpenContext.GraphicObjContainer.EditObject;
			if (editObject != null)
			{
				localSoftSelection = editObject.AbsExecutive.SoftSelectionEnabled;
			}
			if (editObject is VPGASubDObject)
			{
				VPGASubDObject vpgaSubDObject = editObject as VPGASubDObject;
				ConstrainedCheckBox.IsChecked = vpgaSubDObject.SubDExec.IsConstrainedToReferenceGeometry;

				// The reference-geometry options are shown only when the object actually has
				// reference geometry.
				if (vpgaSubDObject.ReferenceGeometry != null)
				{
					RevEngCheckboxes.IsVisible = true;
				}
				SubDContainerCmd parentContCmd = vpgaSubDObject.Parent as SubDContainerCmd;
				DoSubDToBrepConversion.IsChecked = parentContCmd.DoSubDToBrepConversion;
				// The combo boxes are selected by the string form of the container's values.
				SubdivisionQuality.SetCurrentValue(ComboBox.SelectedValueProperty, parentContCmd.SubdivisionQuality.ToString());
				Operation.SetCurrentValue(ComboBox.SelectedValueProperty, parentContCmd.PostCreationOperation.ToString());
				SubdivisionLevels.Value = parentContCmd.SubdivisionLevels;
			}
			SoftCheck.IsChecked = localSoftSelection;

			// With no active selection mode, the mode-dependent controls keep the values they had
			// before.
			VPGASubObjectSelectionCmdMode currentMode = Global.GetSelectionCmdMode();
			if (currentMode != null)
			{
				bool selectConstrained = currentMode.ConnectedConstrainedSelection;
				SelectConstrainedCheckBox.IsChecked = selectConstrained;
				if (currentMode.AdvancedExpansionEnabled)
				{
					AdvancedExpansionPanel.IsVisible = true;
				}
				else
				{
					AdvancedExpansionPanel.IsVisible = false;
				}
			}


		}

		/// <summary>
		/// Runs on every static selection change. It does nothing unless the edit object is a
		/// VPGASubDObject with a current selection. A face selection counts only when it is
		/// non-empty; otherwise an edge selection is checked.
		/// </summary>
		public void UpdateSelectionChange()
		{
			VPGASubDSubObjectSelectionCmdMode currentMode = Global.GetSelectionCmdMode() as VPGASubDSubObjectSelectionCmdMode;

			if (currentMode != null)
			{
				_ = currentMode.CreaseStrength;
			}
			VPGASubDObject vpgaSubDObject = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;
			if (vpgaSubDObject != null && vpgaSubDObject.SubDExec.CurrentSelection != null)
			{

				PolyFaceSelection polyFaceSelection = vpgaSubDObject.SubDExec.CurrentSelection as PolyFaceSelection;
				PolyEdgeSelection polyEdgeSelection = vpgaSubDObject.SubDExec.CurrentSelection as PolyEdgeSelection;
				if (polyFaceSelection != null && polyFaceSelection.GetSelectionCount() > 0)
				{

				}
				else if (polyEdgeSelection != null)
				{
					int count = polyEdgeSelection.GetSelectionCount();
				}
			}
		}

		/// <summary>
		/// For an edit object that is not sub-division, the click has no effect.
		/// </summary>
		private void OnConstrainedToRefChanged(object sender, RoutedEventArgs e)
		{
			CheckBox cb = sender as CheckBox;
			AbsGeometricObject editObject = Global.OpenContext.GraphicObjContainer.EditObject;
			if (editObject is VPGASubDObject)
			{
				(editObject as VPGASubDObject).SubDExec.IsConstrainedToReferenceGeometry = cb.IsChecked.Value;
			}
		}


		/// <summary>
		/// Applies to whichever selection mode is current when the box is clicked.
		/// </summary>
		private void OnConnectedConstrainedChanged(object sender, RoutedEventArgs e)
		{
			CheckBox cb = sender as CheckBox;
			VPGASubObjectSelectionCmdMode currentMode = Global.GetSelectionCmdMode();
			if (currentMode != null)
			{
				currentMode.ConnectedConstrainedSelection = cb.IsChecked.Value;
			}
		}

		/// <summary>
		/// Returns early if the sender is not a VPGAToggleButton or no mode is active.
		/// </summary>
		private void OnQuickMoveChanged(object sender, RoutedEventArgs e)
		{
			VPGAToggleButton cb = sender as VPGAToggleButton;
			VPGASubObjectSelectionCmdMode currentMode = Global.GetSelectionCmdMode();
			if (cb == null || currentMode == null)
			{
				return;
			}
			currentMode.QuickMoveEnabled = cb.IsChecked.Value;
		}

		/// <summary>
		/// Only changes visibility. The mode's AdvancedExpansionEnabled flag, which the reset
		/// reads, is left as it is.
		/// </summary>
		private void OnAdvancedExpansionCheckboxChanged(object sender, RoutedEventArgs e)
		{
			CheckBox cb = sender as CheckBox;
			if (cb.IsChecked.Value)
			{
				AdvancedExpansionPanel.IsVisible = true;
			}
			else
			{
				AdvancedExpansionPanel.IsVisible = false;
			}
		}

		/// <summary>
		/// The brush size panel stays visible only while paint is checked.
		/// </summary>
		private void UsePaintCheck_Click(object sender, RoutedEventArgs e)
		{
			if (UsePaintCheck.IsChecked.Value)
			{
				BrushSizePanel.IsVisible = true;
			}
			else
			{
				BrushSizePanel.IsVisible = false;
			}
		}
	}

}
