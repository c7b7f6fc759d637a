/*===============================================================================

	WPF Document Settings Window

	Defines the settings for the attached document. Such as units name, up
	axis, number of decimal places, etc.

===============================================================================*/

using Avalonia.Controls;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
	public partial class WpfDocumentSettingsWindow : ApplicationWindow
	{
		private IwUnits originalUnits;
		private IwUnits newUnits;

		/* Constructor */
		public WpfDocumentSettingsWindow()
		{
			InitializeComponent();
			Left = GlobalCore.UICallback.NewWindowLeft();
			Top = GlobalCore.UICallback.NewWindowTop();
			originalUnits = Global.OpenContext.ModelUnits;
		}

		private void OnUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Avalonia combo box uses SelectedIndex
			var selectedIndex = unitsComboBox.SelectedIndex;
			// Relies on the combo box items following the IwUnits enum order, since the index is
			// cast straight to the enum.
			newUnits = (IwUnits)selectedIndex;
			if (originalUnits != newUnits)
			{
				if (!Global.OpenContext.ChangeOnlyUnitsName)
				{
					double originalScale = Global.GetUnitInMeters(originalUnits);
					double newScale = Global.GetUnitInMeters(newUnits);
					// Ratio of old to new unit size in metres; e.g. metres to millimetres is 1 /
					// 0.001 = 1000, so every coordinate grows a thousandfold and the model keeps
					// its physical size.
					double scale = originalScale / newScale;
					Global.OpenContext.ScaleEverything(scale);
					Global.ActiveViewport.Zoom(false, true);
					Global.RepaintAllViews();
				}
				// Rebase on the new units so the next change scales from them, not from the units
				// the window opened with.
				originalUnits = newUnits;
			}
		}
	}
}
