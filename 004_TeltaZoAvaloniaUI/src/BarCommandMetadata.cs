/*
 * Copies display metadata from a UiCommand onto Bars buttons, popup buttons and menu items
 * whenever the attached Apply property turns true. OnApplyChanged sends each item to a per-type
 * routine. That routine hooks the item's Command changes once, applies the metadata immediately,
 * and posts a second pass to the dispatcher. Each pass also keeps one image-change subscription
 * per element, stored in an attached property. The subscription holds the control only weakly and
 * refreshes its icons when the command's image sources change. TrackThemeImages sets up the same
 * subscription without copying any text.
 */
using System;

using ActiproSoftware.UI.Avalonia.Controls.Bars;
using ActiproSoftware.UI.Avalonia.Controls.Bars.Primitives;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Copies <see cref="UiCommand"/> display metadata (label, key tip, screen tip and images) to Bars items
/// without directly coupling <see cref="UiCommand"/> to Bars.<br/>
/// Applies to <see cref="BarButton"/>, <see cref="BarMenuItem"/> and <see cref="BarPopupButton"/>.
/// </summary>
public static class BarCommandMetadata
{
    /// <summary>
    /// Identifies the attached property used to copy command display
    /// metadata to a Bars item after the Bars item has processed its command.
    /// </summary>
    /// <remarks>
    /// Setting the property to <see langword="true"/> copies the metadata at once, again after
    /// pending dispatcher work, and whenever the item's command changes.
    /// </remarks>
    public static readonly AttachedProperty<bool> ApplyProperty = (AttachedProperty<bool>)UiProperty.RegisterAttached(
        "Apply",
        typeof(bool),
        typeof(BarCommandMetadata),
        new PropertyMetadata(false, OnApplyChanged, null),
        null
    );

    /// <summary>
    /// Per-element marker for the PropertyChanged hook. It keeps repeated true assignments from
    /// adding a second Command-change handler to the same item.
    /// </summary>
    private static readonly AvaloniaProperty IsHookedProperty = UiProperty.RegisterAttached("IsHooked", typeof(bool), typeof(BarCommandMetadata), null, null);

    /// <summary>
    /// Holds the element's current ThemeImageSubscription so that the handler can later be detached
    /// from the exact command it was added to.
    /// </summary>
    private static readonly AvaloniaProperty ThemeImageSubscriptionProperty = UiProperty.RegisterAttached("ThemeImageSubscription", typeof(ThemeImageSubscription), typeof(BarCommandMetadata), null, null);

    /// <summary>
    /// Pairs a command with the handler added to its ImageSourcesChanged event, because removing
    /// the handler needs both.
    /// </summary>
    private sealed class ThemeImageSubscription
    {
        public required UiCommand Command { get; init; }

        public required EventHandler Handler { get; init; }
    }

    /// <summary>
    /// Gets whether command display metadata is copied to an element.
    /// </summary>
    /// <param name="element">The element to inspect.</param>
    /// <returns>
    /// <see langword="true"/> when command metadata should be copied to the element;
    /// otherwise, <see langword="false"/>.
    /// </returns>
    public static bool GetApply(AvaloniaObject element) => element.GetValue(ApplyProperty);

    /// <summary>
    /// Sets whether command display metadata is copied to an element.
    /// </summary>
    /// <param name="element">The element to update.</param>
    /// <param name="value">
    /// <see langword="true"/> to copy command metadata to the element;
    /// otherwise, <see langword="false"/>.
    /// </param>
    public static void SetApply(AvaloniaObject element, bool value) => element.SetValue(ApplyProperty, value);

    /// <summary>
    /// Only a change to true does anything, and setting Apply back to false leaves an existing hook
    /// in place. Elements of any other type are ignored.
    /// </summary>
    private static void OnApplyChanged(AvaloniaObject dependencyObject, AvaloniaPropertyChangedEventArgs eventArgs)
    {
        if (!eventArgs.GetNewValue<bool>())
            return;

        if (dependencyObject is BarButton button)
        {
            ApplyToButtonAfterBarsProcessesCommand(button);
            return;
        }

        if (dependencyObject is BarPopupButton popupButton)
        {
            ApplyToPopupButtonAfterBarsProcessesCommand(popupButton);
            return;
        }

        if (dependencyObject is BarMenuItem menuItem)
        {
            ApplyToMenuItemAfterBarsProcessesCommand(menuItem);
            return;
        }
    }

    private static void ApplyToButtonAfterBarsProcessesCommand(BarButton button)
    {
        // The hook re-enters this same method, so a later Command change gets both the immediate
        // pass and the posted pass again.
        if (button.GetValue(IsHookedProperty) is not true)
        {
            button.PropertyChanged += (_, change) =>
            {
                if (change.Property.Name == nameof(BarButton.Command))
                    ApplyToButtonAfterBarsProcessesCommand(button);
            };

            button.SetValue(IsHookedProperty, true);
        }

        Apply(button);
        // The second pass runs after the work already queued at Normal priority. It overwrites
        // whatever the Bars item set while it processed its command, and the first pass covers the
        // time before that.
        button.Dispatcher.Post(() => Apply(button), DispatcherPriority.Normal);
    }

    private static void ApplyToPopupButtonAfterBarsProcessesCommand(BarPopupButton popupButton)
    {
        if (popupButton.GetValue(IsHookedProperty) is not true)
        {
            popupButton.PropertyChanged += (_, change) =>
            {
                if (change.Property.Name == nameof(BarPopupButton.Command))
                    ApplyToPopupButtonAfterBarsProcessesCommand(popupButton);
            };

            popupButton.SetValue(IsHookedProperty, true);
        }

        Apply(popupButton);
        popupButton.Dispatcher.Post(() => Apply(popupButton), DispatcherPriority.Normal);
    }

    private static void ApplyToMenuItemAfterBarsProcessesCommand(BarMenuItem menuItem)
    {
        if (menuItem.GetValue(IsHookedProperty) is not true)
        {
            menuItem.PropertyChanged += (_, change) =>
            {
                if (change.Property.Name == nameof(BarMenuItem.Command))
                    ApplyToMenuItemAfterBarsProcessesCommand(menuItem);
            };

            menuItem.SetValue(IsHookedProperty, true);
        }

        Apply(menuItem);
        menuItem.Dispatcher.Post(() => Apply(menuItem), DispatcherPriority.Normal);
    }

    private static void Apply(BarButton button)
    {
        // A command that is missing or not a UiCommand drops any existing image subscription, so
        // the old command no longer updates this item.
        if (button.Command is not UiCommand command)
        {
            UpdateThemeImageSubscription(button, null, RefreshButtonImages);
            return;
        }

        UpdateThemeImageSubscription(button, command, RefreshButtonImages);

        // Only non-null values are copied. A null field leaves the item's current value, which may
        // have come from an earlier command.
        if (command.Label != null) button.Label = command.Label;
        if (command.KeyTipAccessText != null) button.KeyTipText = command.KeyTipAccessText;
        if (command.ScreenTipDescription != null) ToolTip.SetTip(button, command.ScreenTipDescription);
        if (command.ScreenTipHeader != null) button.ScreenTipHeader = command.ScreenTipHeader;
        if (command.ScreenTipFooter != null) button.ScreenTipFooter = command.ScreenTipFooter;
        ApplyImages(button, command);
    }

    private static void RefreshButtonImages(AvaloniaObject dependencyObject)
    {
        if (dependencyObject is BarButton button && button.Command is UiCommand command)
            ApplyImages(button, command);
    }

    private static void ApplyImages(BarButton button, UiCommand command)
    {
        // The small image is used for both the small and the medium icon. A null source keeps the
        // current icon.
        if (command.ImageSourceSmall != null)
        {
            button.SmallIcon = command.ImageSourceSmall;
            button.MediumIcon = command.ImageSourceSmall;
        }

        if (command.ImageSourceLarge != null)
            button.LargeIcon = command.ImageSourceLarge;
    }

    private static void Apply(BarPopupButton popupButton)
    {
        if (popupButton.Command is not UiCommand command)
        {
            UpdateThemeImageSubscription(popupButton, null, RefreshPopupButtonImages);
            return;
        }

        UpdateThemeImageSubscription(popupButton, command, RefreshPopupButtonImages);

        if (command.Label != null) popupButton.Label = command.Label;
        if (command.KeyTipAccessText != null) popupButton.KeyTipText = command.KeyTipAccessText;
        if (command.ScreenTipDescription != null) ToolTip.SetTip(popupButton, command.ScreenTipDescription);
        if (command.ScreenTipHeader != null) popupButton.ScreenTipHeader = command.ScreenTipHeader;
        if (command.ScreenTipFooter != null) popupButton.ScreenTipFooter = command.ScreenTipFooter;
        ApplyImages(popupButton, command);
    }

    private static void RefreshPopupButtonImages(AvaloniaObject dependencyObject)
    {
        if (dependencyObject is BarPopupButton popupButton && popupButton.Command is UiCommand command)
            ApplyImages(popupButton, command);
    }

    private static void ApplyImages(BarPopupButton popupButton, UiCommand command)
    {
        if (command.ImageSourceSmall != null)
        {
            popupButton.SmallIcon = command.ImageSourceSmall;
            popupButton.MediumIcon = command.ImageSourceSmall;
        }

        if (command.ImageSourceLarge != null)
            popupButton.LargeIcon = command.ImageSourceLarge;
    }

    private static void Apply(BarMenuItem menuItem)
    {
        if (menuItem.Command is not UiCommand command)
        {
            UpdateThemeImageSubscription(menuItem, null, RefreshMenuItemImages);
            return;
        }

        UpdateThemeImageSubscription(menuItem, command, RefreshMenuItemImages);

        if (command.Label != null) menuItem.Label = command.Label;
        if (command.KeyTipAccessText != null) menuItem.KeyTipText = command.KeyTipAccessText;
        if (command.ScreenTipDescription != null) ToolTip.SetTip(menuItem, command.ScreenTipDescription);
        if (command.ScreenTipHeader != null) menuItem.ScreenTipHeader = command.ScreenTipHeader;
        if (command.ScreenTipFooter != null) menuItem.ScreenTipFooter = command.ScreenTipFooter;
        ApplyImages(menuItem, command);
    }

    private static void RefreshMenuItemImages(AvaloniaObject dependencyObject)
    {
        if (dependencyObject is BarMenuItem menuItem && menuItem.Command is UiCommand command)
            ApplyImages(menuItem, command);
    }

    private static void ApplyImages(BarMenuItem menuItem, UiCommand command)
    {
        // Menu items get no medium icon, only small and large.
        if (command.ImageSourceSmall != null)
            menuItem.SmallIcon = command.ImageSourceSmall;

        if (command.ImageSourceLarge != null)
            menuItem.LargeIcon = command.ImageSourceLarge;
    }

    /// <summary>
    /// Keeps the images of a Bars button in step with the image sources of its command.
    /// </summary>
    /// <param name="button">The button to track.</param>
    public static void TrackThemeImages(BarButton button)
    {
        // A null button or a command that is not a UiCommand does nothing here. Unlike Apply, this
        // leaves any existing subscription in place.
        if (button?.Command is UiCommand command)
            UpdateThemeImageSubscription(button, command, RefreshButtonImages);
    }

    /// <summary>
    /// Keeps the images of a Bars menu item in step with the image sources of its command.
    /// </summary>
    /// <param name="menuItem">The menu item to track.</param>
    public static void TrackThemeImages(BarMenuItem menuItem)
    {
        if (menuItem?.Command is UiCommand command)
            UpdateThemeImageSubscription(menuItem, command, RefreshMenuItemImages);
    }

    /// <summary>
    /// Keeps at most one live subscription per element. For example, an element subscribed to
    /// command A that gets command B has its handler removed from A first and then added to B.
    /// Passing null only removes the subscription.
    /// </summary>
    private static void UpdateThemeImageSubscription(AvaloniaObject dependencyObject, UiCommand? command, Action<AvaloniaObject> refreshImages)
    {
        if (dependencyObject.GetValue(ThemeImageSubscriptionProperty) is ThemeImageSubscription currentSubscription)
        {
            // The immediate pass and the posted pass both arrive here with the same command, so
            // this early return keeps a second handler from being added.
            if (ReferenceEquals(currentSubscription.Command, command))
                return;

            currentSubscription.Command.ImageSourcesChanged -= currentSubscription.Handler;
            dependencyObject.ClearValue(ThemeImageSubscriptionProperty);
        }

        if (command is null)
            return;

        // The command's event must not keep the control alive, so the handler reaches the control
        // only through a weak reference.
        var weakControlReference = new WeakReference<AvaloniaObject>(dependencyObject);
        // The handler is declared first and assigned afterwards, so the lambda can refer to itself
        // when it unsubscribes.
        EventHandler? handler = null;
        handler = (sender, eventArgs) =>
        {
            if (weakControlReference.TryGetTarget(out var control))
            {
                refreshImages(control);
                return;
            }

            // Once the control has been collected, the next image change removes this handler from
            // the command that raised it.
            if (sender is UiCommand source)
                source.ImageSourcesChanged -= handler;
        };

        command.ImageSourcesChanged += handler;
        dependencyObject.SetValue(ThemeImageSubscriptionProperty, new ThemeImageSubscription { Command = command, Handler = handler! });
    }
}
