/*
 * Builds Bars ribbon buttons, menu items and control groups from UiCommand objects and maps
 * display modes onto variant sizes. Items copy the command's text and icons once when they are
 * created, and BarCommandMetadata.TrackThemeImages keeps their icons updated afterwards.
 * ApplyRibbonPresentation later resizes an existing button and shows or hides its label.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Controls;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

public static class BarsRibbonFactory
{
    public static BarButton CreateButton(UiCommand command, VariantSize variantSize)
    {
        // Any size other than Large or Medium, including an undefined enum value, gets the
        // AlwaysSmall toolbar behavior.
        var button = new BarButton
        {
            Command = command,
            IsEnabled = true,
            VariantSize = variantSize,
            ToolBarItemVariantBehavior = variantSize switch
            {
                VariantSize.Large => ItemVariantBehavior.AlwaysLarge,
                VariantSize.Medium => ItemVariantBehavior.AlwaysMedium,
                _ => ItemVariantBehavior.AlwaysSmall,
            }
        };

        // A null command gives a button with no label, icons or key; only the size settings are
        // applied.
        if (command == null)
            return button;

        // These copies are unconditional, so a null command field also clears the item's property.
        // BarCommandMetadata skips null fields instead.
        button.Label = command.Label;
        button.Key = command.Name;
        button.KeyTipText = command.KeyTipAccessText;
        ToolTip.SetTip(button, command.ScreenTipDescription);
        button.ScreenTipHeader = command.ScreenTipHeader;
        button.ScreenTipFooter = command.ScreenTipFooter;
        button.SmallIcon = command.ImageSourceSmall;
        button.MediumIcon = command.ImageSourceSmall;
        button.LargeIcon = command.ImageSourceLarge;
        BarCommandMetadata.TrackThemeImages(button);

        // Small buttons show only their icon, so the label copied above is cleared.
        if (variantSize == VariantSize.Small)
            button.Label = string.Empty;

        return button;
    }

    public static BarButton CreateMiniToolBarButton(UiCommand command, VariantSize variantSize)
    {
        var button = CreateButton(command, variantSize);
        // Otherwise the same as CreateButton, but the button cannot be cloned to the ribbon quick
        // access toolbar.
        button.CanCloneToRibbonQuickAccessToolBar = false;
        return button;
    }

    public static BarMenuItem CreateMenuItem(UiCommand command)
    {
        var menuItem = new BarMenuItem
        {
            Command = command,
            IsEnabled = true
        };

        if (command == null)
            return menuItem;

        menuItem.Label = command.Label;
        menuItem.KeyTipText = command.KeyTipAccessText;
        ToolTip.SetTip(menuItem, command.ScreenTipDescription);
        menuItem.ScreenTipHeader = command.ScreenTipHeader;
        menuItem.ScreenTipFooter = command.ScreenTipFooter;
        menuItem.SmallIcon = command.ImageSourceSmall;
        menuItem.LargeIcon = command.ImageSourceLarge;
        BarCommandMetadata.TrackThemeImages(menuItem);

        return menuItem;
    }

    /// <summary>
    /// Unlike CreateButton, a size outside the three named values maps to All instead of
    /// AlwaysSmall.
    /// </summary>
    public static RibbonControlGroup CreateControlGroup(VariantSize variantSize) => new()
    {
        ItemVariantBehavior = variantSize switch
        {
            VariantSize.Large => ItemVariantBehavior.AlwaysLarge,
            VariantSize.Medium => ItemVariantBehavior.AlwaysMedium,
            VariantSize.Small => ItemVariantBehavior.AlwaysSmall,
            _ => ItemVariantBehavior.All
        }
    };

    public static void ApplyRibbonPresentation(BarButton button, RibbonItemDisplayMode displayMode)
    {
        if (button == null)
            return;

        // LargeWithoutText gives Large with no label, LargeWithText gives Large with a label, and
        // MediumWithText gives Medium with a label. Every other mode falls through to Small with
        // no label.
        bool showLarge = displayMode is RibbonItemDisplayMode.LargeWithoutText or RibbonItemDisplayMode.LargeWithText;
        bool showLabels = displayMode is RibbonItemDisplayMode.LargeWithText or RibbonItemDisplayMode.MediumWithText;

        button.VariantSize = showLarge ? VariantSize.Large
            : displayMode is RibbonItemDisplayMode.MediumWithText ? VariantSize.Medium
            : VariantSize.Small;

        button.ToolBarItemVariantBehavior = showLarge
            ? ItemVariantBehavior.AlwaysLarge
            : displayMode is RibbonItemDisplayMode.MediumWithText
                ? ItemVariantBehavior.AlwaysMedium
                : ItemVariantBehavior.AlwaysSmall;

        // When the command is a UiCommand, the label is restored from it once text is shown again.
        // Without one, the label can only be cleared and never restored.
        if (button.Command is UiCommand command)
            button.Label = showLabels ? command.Label : string.Empty;
        else if (!showLabels)
            button.Label = string.Empty;
    }

    public static void ApplyRibbonPresentation(BarPopupButton button, RibbonItemDisplayMode displayMode)
    {
        if (button == null)
            return;

        bool showLarge = displayMode is RibbonItemDisplayMode.LargeWithoutText or RibbonItemDisplayMode.LargeWithText;
        bool showLabels = displayMode is RibbonItemDisplayMode.LargeWithText or RibbonItemDisplayMode.MediumWithText;

        button.VariantSize = showLarge ? VariantSize.Large
            : displayMode is RibbonItemDisplayMode.MediumWithText ? VariantSize.Medium
            : VariantSize.Small;

        button.ToolBarItemVariantBehavior = showLarge
            ? ItemVariantBehavior.AlwaysLarge
            : displayMode is RibbonItemDisplayMode.MediumWithText
                ? ItemVariantBehavior.AlwaysMedium
                : ItemVariantBehavior.AlwaysSmall;

        // A popup button's label is only ever cleared here. Switching back to a mode with text
        // leaves it empty unless something else sets it.
        if (!showLabels)
            button.Label = string.Empty;
    }

    public static void SelectTab(RibbonTabItem tab)
    {
        // The tab is selected only when its direct parent is a Ribbon; a null tab or any other
        // parent does nothing.
        if (tab?.Parent is Ribbon ribbon)
            ribbon.SelectedItem = tab;
    }
}
