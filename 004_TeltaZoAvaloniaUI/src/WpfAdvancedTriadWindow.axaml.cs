/*
 * A tool window bound to the current selection command mode, whose handlers drive its gizmo and
 * origin display. The radio buttons set origin visibility and re-snap the gizmo placement. The
 * update button hides the origin and snaps both the static gizmo and the placement. Each handler
 * ends by repainting every view, and closing clears the window's shared callback reference.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform;
using Avalonia.Markup;
using Teltazo.VPGATopLevelObjects;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using static Teltazo.SolidsSharp.Core.GlobalCore;
using static Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfAdvancedTriadWindow : ApplicationWindow
    {
        /// <summary>
        /// Fetched again on each access, so it may be null; the handlers check for that.
        /// </summary>
        private VPGASubObjectSelectionCmdMode SelectionMode => Global.GetSelectionCmdMode();

        public WpfAdvancedTriadWindow()
        {
            this.DataContext = SelectionMode;

            InitializeComponent();

            this.Left = GlobalCore.UICallback.NewWindowLeft();
            this.Top = GlobalCore.UICallback.NewWindowTop();
        }

        private void OnRadioChecked(object sender, RoutedEventArgs e)
        {
            // Raised for the radio that is unchecked as well; only the newly checked one acts.
            if (((RadioButton)sender).IsChecked != true)
                return;
            if (SelectionMode == null) return;
            // Only the radio named tempRadio shows the origin; any other checked radio hides it.
            SelectionMode.SetOriginVisibility(((RadioButton)sender).Name == "tempRadio" ? true : false);
            SelectionMode.SnapGizmoPlacementToSelection(false, false);
            Global.RepaintAllViews();
        }

        private void OnUpdateButtonClick(object sender, RoutedEventArgs e)
        {
            if (SelectionMode == null) return;
            SelectionMode.SetOriginVisibility(false);
            // ButtonFlag is true only during the two snap calls, then reset before repainting.
            SelectionMode.ButtonFlag = true;
            SelectionMode.SnapStaticGizmoToSelection();
            SelectionMode.SnapGizmoPlacementToSelection(false, false);
            SelectionMode.ButtonFlag = false;
            Global.RepaintAllViews();
        }

        private void Window_Closing(object sender, WindowClosingEventArgs e)
        {
            // Drops the shared reference so nothing keeps using this closed window.
            GlobalCore.UICallback.AdvancedTriadWindow = null;
        }
    }
}
