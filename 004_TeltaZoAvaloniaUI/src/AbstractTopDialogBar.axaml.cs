/*
 * Code-behind for a dialog bar whose DataContext is read as the active top-level command mode. Its
 * button handlers save that mode's parameters as defaults, reset them, or reset them and also
 * clear every stored command dialog default; both resets then repaint all views. Another handler
 * opens a button's context menu anchored to that button, with items that stay open when clicked.
 * Context requests on AvaloniaElement2 are swallowed.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;


namespace Teltazo.AvaloniaUI;

    public partial class AbstractTopDialogBar : UserControl
    {

        public AbstractTopDialogBar()
        {
            InitializeComponent();

            AttachAvaloniaEvents();
        }

        private bool avaloniaEventsAttached;
        private void AttachAvaloniaEvents()
        {
            // This guard keeps the handler from being attached twice if the method runs again.
            if (avaloniaEventsAttached) return;
            avaloniaEventsAttached = true;
            AvaloniaElement2.ContextRequested += (s, e) => {
                // Marking the request handled stops it from bubbling, so no ancestor context menu
                // opens from this element.
                e.Handled = true;
			};
		}
        private void Save_Defaults_Button(object sender, RoutedEventArgs e)
        {
            AbstractTopLevelCommandMode abstractTopLevelCommandMode = this.DataContext as AbstractTopLevelCommandMode;
            GlobalCore.SaveAllParametersInDefaultTable(abstractTopLevelCommandMode);
            abstractTopLevelCommandMode.SaveParametersAsDefault();
            GlobalCore.SaveAllParametersInDefaultTable(abstractTopLevelCommandMode);
        }
        void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            var menu = button.ContextMenu;
            if (menu == null) return;
            menu.IsEnabled = true;
            foreach (var item in menu.Items.OfType<MenuItem>())
            {
                // Keep menu open while you update the parameters.
                item.StaysOpenOnClick = true;
            }

            // The menu is placed against the button rather than at the pointer position.
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.AnchorAndGravity;
            menu.Open(button);
        }

        void Reset_Defaults_Button(object sender, RoutedEventArgs e)
        {
            GlobalCore.ResetParameters(this.DataContext as AbstractTopLevelCommandMode);
            Global.RepaintAllViews();
        }
        void Reset_All_Defaults_Button(object sender, RoutedEventArgs e)
        {
            GlobalCore.ResetParameters(this.DataContext as AbstractTopLevelCommandMode);
            // This comes after ResetParameters, so the current mode is reset first and then the
            // stored defaults for all command dialogs are removed.
            GlobalCore.RemoveAllCommandDialogDefaults();
            Global.RepaintAllViews();
        }
    }
