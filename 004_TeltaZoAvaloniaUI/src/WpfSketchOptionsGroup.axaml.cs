/*
 * Code-behind for a sketch options panel: checkbox handlers enable or disable the tolerance and
 * angle-increment inputs to match their boxes, a button opens its context menu below itself, and
 * three handlers save or reset the parameters of the sketch object held in DataContext. The
 * constructor loads the markup first, because the handlers and the event wiring use the named
 * elements it creates.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfSketchOptionsGroup : WpfGroup
    {
        public WpfSketchOptionsGroup()
        {
            InitializeComponent();
            AttachAvaloniaEvents();
        }

        /// <summary>
        /// HasValue is checked first so an indeterminate (null) state never reaches the handler,
        /// which reads IsChecked.Value.
        /// </summary>
        private void AvaloniaEvent6(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton)sender).IsChecked.HasValue)
                InferenceCheckBoxEvent(sender, e);
        }

        private void AvaloniaEvent7(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton)sender).IsChecked.HasValue)
                AngleSnapCheckBoxEvent(sender, e);
        }

        private void InferenceCheckBoxEvent(object sender, RoutedEventArgs e)
        {
            InferenceTol.IsEnabled = InferenceCheckBox.IsChecked.Value;
        }

        private void LengthSnapCheckBoxEvent(object sender, RoutedEventArgs e)
        {
        }

        private void AngleSnapCheckBoxEvent(object sender, RoutedEventArgs e)
        {
            AngleSnappingIncrement.IsEnabled = AngleSnapCheckBox.IsChecked.Value;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // Covers both a sender that is not a Button and a button with no context menu.
            if (button?.ContextMenu == null)
                return;

            button.ContextMenu.IsEnabled = true;

            // Keep submenu items open after click
            foreach (var item in button.ContextMenu.Items.OfType<MenuItem>())
            {
                item.StaysOpenOnClick = true;
            }

            // Anchors the menu to the clicked button and opens it directly below it.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.Open(button);
        }

        private void Save_Defaults_Button(object sender, RoutedEventArgs e)
        {
            GlobalCore.SaveAllParametersInDefaultTable(DataContext as VPGASketchObject);
        }

        private void Reset_Defaults_Button(object sender, RoutedEventArgs e)
        {
            GlobalCore.ResetParameters(DataContext as VPGASketchObject);
            // The repaint runs after the reset so the views draw the restored values.
            Global.RepaintAllViews();
        }

        private void Reset_All_Defaults_Button(object sender, RoutedEventArgs e)
        {
            GlobalCore.ResetParameters(DataContext as VPGASketchObject);
            GlobalCore.RemoveAllCommandDialogDefaults();
            Global.RepaintAllViews();
        }

        private bool avaloniaEventsAttached;

        private void AttachAvaloniaEvents()
        {
            // The flag stops the handler below from being added a second time if this method runs
            // again.
            if (avaloniaEventsAttached)
                return;

            avaloniaEventsAttached = true;

            // Each context request on this element is marked handled, so later handlers on its
            // route see it as already handled.
            AvaloniaElement2.ContextRequested += (s, e) =>
            {
                e.Handled = true;
            };
        }
    }
}
