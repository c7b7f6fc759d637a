/*
 * Code-behind for a WpfGroup that copies a toggle's checked state into the current selection
 * command mode's QuickMoveEnabled flag, and shows floating windows owned by the main window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

public partial class WpfAdvancedMeshGroup : WpfGroup
{
    /// <summary>
    /// Forwards only a definite true or false state, so an indeterminate (null) toggle changes
    /// nothing.
    /// </summary>
    private void AvaloniaEvent1(object sender, RoutedEventArgs e) {
        if (((Avalonia.Controls.Primitives.ToggleButton)(sender)).IsChecked == true) {
            OnQuickMoveChanged(sender, e);
        }
        if (((Avalonia.Controls.Primitives.ToggleButton)(sender)).IsChecked == false) {
            OnQuickMoveChanged(sender, e);
        }
    }

    public WpfAdvancedMeshGroup()
    {
        InitializeComponent();
    }

    void OnQuickMoveChanged(object sender, RoutedEventArgs e)
    {
        var check = sender as CheckBox;
        VPGASubObjectSelectionCmdMode? cm = Global.GetSelectionCmdMode();
        // Does nothing if the sender is not a CheckBox or no selection command mode exists.
        if (check == null || cm == null)
            return;

        cm.QuickMoveEnabled = (bool)check.IsChecked;
    }

    void openFloater(ApplicationWindow floater)
    {
        // If the main window is not a Window, the floater opens with no owner.
        floater.Owner = GlobalCore.UICallback.GetMainWindow() as Window;
        floater.Show();
    }
}
