/*
 * A toolbar control whose buttons accept or cancel the current command mode, open an options menu,
 * and save or reset the parameter defaults of the CommandWithParameters bound as DataContext. The
 * AvaloniaEventN methods only forward routed events to the named handlers. Accept and cancel go
 * through Global.CommandModeController, and every handler except saving defaults ends by
 * repainting all views.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

using System.Linq;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for WpfTopDialogBar.xaml
    /// </summary>
    public partial class WpfTopDialogBar : UserControl
    {
        /// <summary>
        /// Guards AttachAvaloniaEvents so the ContextRequested handler is added at most once, even
        /// if the method is called again.
        /// </summary>
        private bool avaloniaEventsAttached;

        public WpfTopDialogBar()
        {
            InitializeComponent();
            AttachAvaloniaEvents();
        }

        private void AvaloniaEvent1(object sender, RoutedEventArgs e)
        {
            Accept_Click(sender, e);
        }

        private void AvaloniaEvent2(object sender, RoutedEventArgs e)
        {
            Cancel_Click(sender, e);
        }

        private void AvaloniaEvent3(object sender, RoutedEventArgs e)
        {
            Button_Click(sender, e);
        }

        private void AvaloniaEvent5(object sender, RoutedEventArgs e)
        {
            Save_Defaults_Button(sender, e);
        }

        private void AvaloniaEvent6(object sender, RoutedEventArgs e)
        {
            Reset_Defaults_Button(sender, e);
        }

        private void AvaloniaEvent7(object sender, RoutedEventArgs e)
        {
            Reset_All_Defaults_Button(sender, e);
        }

        private void AttachAvaloniaEvents()
        {
            if (avaloniaEventsAttached)
            {
                return;
            }

            avaloniaEventsAttached = true;

            // Marking every context request on AvaloniaElement4 as handled stops a context menu
            // from opening through that route.
            AvaloniaElement4.ContextRequested += (s, e) => e.Handled = true;
        }

        public void Accept_Click(object sender, RoutedEventArgs e)
        {
            // Repaints are switched off while the mode accepts and pops, and they are turned back
            // on in finally even if accepting throws. A single repaint then runs at the end. The
            // null-conditional call does nothing when no mode is active.
            GlobalCore.RepaintAllViewsDisabled = true;

            try
            {
                Global.CommandModeController.CurrentCommandMode?.AcceptAndPopCommandMode();
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
            }

            Global.RepaintAllViews();
        }

        public virtual void Cancel_Click(object sender, RoutedEventArgs e)
        {

            // Cancel pops the mode without a full escape, cancelling the current mode, then clears
            // redo history on the object being edited.
            Global.CommandModeController.PopCommandMode(false, true);

            //if we finish editing, clear all the redo commands.
            if (Global.CurrentEditingObject != null)
            {
                Global.CurrentEditingObject.AbsExecutive.CommandStack.RemoveAllRedoCommands();
            }

            Global.RepaintAllViews();
        }

        private void Save_Defaults_Button(object sender, RoutedEventArgs e)
        {
            // DataContext is cast with as, so a context of any other type passes null.
            GlobalCore.SaveAllParametersInDefaultTable(DataContext as CommandWithParameters);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

            // Only a Button that has a ContextMenu is handled. Any other sender returns without
            // opening anything.
            if (sender is not Button button || button.ContextMenu == null)
                return;

            //opening it manually.
            button.ContextMenu.IsEnabled = true;

            // Set each child item to stay open.
            foreach (var item in button.ContextMenu.Items.OfType<MenuItem>())
            {
                // Keeps the menu open after an item is clicked, so picking one item does not close
                // it.
                item.StaysOpenOnClick = true;
            }

            // Anchors the menu below the clicked button before opening it.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.Open(button);
        }

        private void Reset_Defaults_Button(object sender, RoutedEventArgs e)
        {
            var cmd = DataContext as CommandWithParameters;

            // The steps run in this order: reset the parameters, invalidate all validation types
            // on the edited object (skipped when there is none), update the command, then repaint.
            GlobalCore.ResetParameters(cmd);

            Global.CurrentEditingObject?.Invalidate(ValidationTypes.All);
            cmd.UpdateCommandIfInvalid();

            Global.RepaintAllViews();
        }

        private void Reset_All_Defaults_Button(object sender, RoutedEventArgs e)
        {
            var cmd = DataContext as CommandWithParameters;

            GlobalCore.ResetParameters(cmd);
            // Besides resetting this command's parameters, this also calls
            // RemoveAllCommandDialogDefaults before the same invalidate, update and repaint steps.
            GlobalCore.RemoveAllCommandDialogDefaults();

            Global.CurrentEditingObject?.Invalidate(ValidationTypes.All);
            cmd.UpdateCommandIfInvalid();

            Global.RepaintAllViews();
        }

    }
}
