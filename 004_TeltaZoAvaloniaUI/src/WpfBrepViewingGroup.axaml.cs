/*
 * Backs a viewing-settings panel whose buttons act on the BrepObjectSelection in DataContext:
 * store current values as defaults, restore the defaults, or restore the original defaults. Each
 * of these handlers does nothing when DataContext is null or another type. The constructor builds
 * the markup tree before AttachAvaloniaEvents runs, because that method subscribes to
 * AvaloniaElement2. A menu button opens its own context menu below itself when clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Teltazo.VPGATopLevelObjects;
using System.Linq;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for WpfBrepViewingGroup.axaml
    /// </summary>
    public partial class WpfBrepViewingGroup : WpfGroup
    {
        /// <summary>
        /// Set on the first AttachAvaloniaEvents call, so a repeat call adds no second handler.
        /// </summary>
        private bool avaloniaEventsAttached;

        /// <summary>
        /// Each of these forwarders passes its arguments unchanged to one named handler below.
        /// </summary>
        private void AvaloniaEvent1(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Button_Click(sender, e);
        }
        private void AvaloniaEvent3(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Save_Defaults_Button(sender, e);
        }
        private void AvaloniaEvent4(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Reset_Defaults_Button(sender, e);
        }
        private void AvaloniaEvent5(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Set_Original_Defaults_Button(sender, e);
        }

        private void AttachAvaloniaEvents()
        {
            if (avaloniaEventsAttached)
            {
                return;
            }

            avaloniaEventsAttached = true;

            // Marking every ContextRequested as handled stops AvaloniaElement2 from opening a
            // context menu through right-click or the menu key.
            AvaloniaElement2.ContextRequested += (s, e) => e.Handled = true;
        }

        public WpfBrepViewingGroup()
        {
            InitializeComponent();
            AttachAvaloniaEvents();
        }

        private void Save_Defaults_Button(object sender, RoutedEventArgs e)
        {
            BrepObjectSelection Bops = base.DataContext as BrepObjectSelection;
            if (Bops == null) return;

            Bops.SetCurrentValuesAsDefault();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Avalonia.Controls.Button btn = sender as Avalonia.Controls.Button;
            if (btn?.ContextMenu == null) return;

            btn.ContextMenu.IsEnabled = true;

            foreach (MenuItem mi in btn.ContextMenu.Items.OfType<MenuItem>())
            {
                // StaysOpenOnClick keeps the menu open after an item is clicked, so several items
                // can be changed in one visit.
                mi.StaysOpenOnClick = true;
            }
            // Anchoring to the clicked button with Bottom placement puts the menu just below the
            // button rather than at the pointer.
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = Avalonia.Controls.PlacementMode.Bottom;
            btn.ContextMenu.Open(btn);
        }

        private void Reset_Defaults_Button(object sender, RoutedEventArgs e)
        {
            BrepObjectSelection Bops = base.DataContext as BrepObjectSelection;
            if (Bops == null) return;

            Bops.ResetToDefaults();
        }

        private void Set_Original_Defaults_Button(object sender, RoutedEventArgs e)
        {
            BrepObjectSelection Bops = base.DataContext as BrepObjectSelection;
            if (Bops == null) return;
            Bops.SetOriginalDefaults();
        }
    }
}
