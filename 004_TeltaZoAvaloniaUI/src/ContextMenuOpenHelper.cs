/*
 * Defers opening a ContextMenu or BarMenuFlyout to a later dispatcher pass at ContextIdle
 * priority, after cancelling pointer navigation on the current command-mode controller. For
 * context menus, an attached property on the target records the menu waiting to open. A newer
 * request therefore supersedes an older one, and IsOpenOrPending and Close can see the menu before
 * the posted callback runs. Close drops the pending menu as well as the attached menu and flyout.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Opens context menus and flyouts after the native popup owner has completed its pointer teardown.
/// </summary>
public static class ContextMenuOpenHelper
{
    /// <summary>
    /// Holds the menu queued by OpenAtMouse but not yet opened. The posted callback compares
    /// against this value to tell whether it is still the latest request.
    /// </summary>
    private static readonly AvaloniaProperty PendingContextMenuProperty = UiProperty.RegisterAttached(
        "PendingContextMenu",
        typeof(ContextMenu),
        typeof(ContextMenuOpenHelper),
        new PropertyMetadata(null, null, null),
        null);

    /// <summary>
    /// Also true in the gap between OpenAtMouse posting a menu and the dispatcher opening it.
    /// </summary>
    public static bool IsOpenOrPending(Control placementTarget)
    {
        return placementTarget is not null &&
               (placementTarget.ContextMenu?.IsOpen == true ||
                placementTarget.ContextFlyout?.IsOpen == true ||
                placementTarget.GetValue(PendingContextMenuProperty) is ContextMenu);
    }

    public static void OpenAtMouse(Control placementTarget, ContextMenu contextMenu)
    {
        if (placementTarget is null || contextMenu is null)
            return;
        Global.OpenContext?.ExistingCommandModeController?.CancelPointerNavigation();

        var replacedMenu = placementTarget.GetValue(PendingContextMenuProperty) as ContextMenu;
        // A different menu that is still pending is closed and replaced. Reposting the same menu
        // leaves it untouched.
        if (replacedMenu is not null && replacedMenu != contextMenu)
            replacedMenu.Close();
        placementTarget.SetValue(PendingContextMenuProperty, contextMenu);
        placementTarget.Dispatcher.Post(() =>
        {
            // A stale callback returns here. For menus A then B requested quickly, A's callback
            // finds B stored and does nothing. After Close cleared the value, every pending
            // callback finds null and stops.
            if (!ReferenceEquals(placementTarget.GetValue(PendingContextMenuProperty), contextMenu))
                return;
            placementTarget.ClearValue(PendingContextMenuProperty);
            if (placementTarget.ContextMenu is { } current && !ReferenceEquals(current, contextMenu))
                current.Close();
            placementTarget.ContextMenu = contextMenu;
            contextMenu.PlacementTarget = placementTarget;
            contextMenu.Open(placementTarget);
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// The flyout overload keeps no pending record, so IsOpenOrPending sees the flyout only after
    /// its callback has shown it, and Close cannot cancel it beforehand.
    /// </summary>
    public static void OpenAtMouse(Control target, BarMenuFlyout menu)
    {
        if (target is null || menu is null)
            return;
        Global.OpenContext?.ExistingCommandModeController?.CancelPointerNavigation();

        target.Dispatcher.Post(() =>
        {
            // Any previously attached flyout is hidden before being replaced, so only one shows at
            // a time.
            target.ContextFlyout?.Hide();
            target.ContextFlyout = menu;
            // Pointer placement positions the flyout at the current mouse location.
            menu.Placement = PlacementMode.Pointer;
            menu.ShowAt(target);
        }, DispatcherPriority.ContextIdle);
    }

    public static void Close(Control placementTarget)
    {
        if (placementTarget is null)
            return;
        // Closing the pending menu and clearing the property also makes any already-posted
        // callback bail out at its reference check.
        if (placementTarget.GetValue(PendingContextMenuProperty) is ContextMenu pending)
            pending.Close();
        placementTarget.ClearValue(PendingContextMenuProperty);
        placementTarget.ContextMenu?.Close();
        placementTarget.ContextMenu = null;
        placementTarget.ContextFlyout?.Hide();
        placementTarget.ContextFlyout = null;
    }
}
