/*
 * Captures the ribbon's built-in tabs into a default layout definition, then rebuilds the ribbon
 * groups, the quick access toolbar and the docked toolbars from the shared customization profile
 * each time it changes. At construction the existing ribbon buttons and popups are recorded in
 * id-keyed dictionaries. Each rebuild empties the captured groups and re-adds those same control
 * instances in the order the profile lists them, creating new buttons only for command items that
 * have no captured control. In customize mode, tunnel-routed pointer, key and drag handlers on the
 * ribbon let the user reorder items by dragging, by two clicks (pick, then place) or through a
 * context menu. Each of these edits changes the profile's lists in place, saves the profile and
 * rebuilds the ribbon, while the applying flag keeps toolbar property changes made during a
 * rebuild from being written back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using VPGAUI = Teltazo.VPGATopLevelObjects;

namespace Teltazo.Cyborg3D;

/// <summary>
/// Applies the active customization profile to the default Ribbon,
/// the quick access toolbar and the persistent toolbar host.
/// </summary>
internal sealed class CustomizationUIRuntime : IDisposable
{
    /// <summary>
    /// Application-specific format that carries the dragged item's id as a string. DragOver and
    /// Drop read only this format, so a drag that started anywhere else finds no id and is refused.
    /// </summary>
    private static readonly DataFormat<string> RibbonItemDragFormat =
        DataFormat.CreateStringApplicationFormat("PowerSurfacing.RibbonItem");

    private readonly DockableToolBarHost toolbarHost;
    private readonly RibbonQuickAccessToolBar quickAccessToolBar;
    private readonly Ribbon ribbon;
    /// <summary>
    /// Layout captured from the ribbon before any rebuild. It is applied again whenever
    /// customization is disabled, which puts the ribbon back in its built-in arrangement.
    /// </summary>
    private readonly VPGAUI.RibbonLayoutDefinition factoryRibbonLayout;
    /// <summary>
    /// Captured groups by id. RebuildRibbon fills only groups found here, so a profile group whose
    /// id matches no captured group is skipped.
    /// </summary>
    private readonly Dictionary<string, RibbonGroup> ribbonGroups = new(StringComparer.Ordinal);
    /// <summary>
    /// Buttons by item id, covering both captured buttons and buttons created later for custom
    /// command items. They are reused across rebuilds, so each id keeps one control instance.
    /// </summary>
    private readonly Dictionary<string, BarButton> ribbonButtons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BarPopupButton> ribbonPopups = new(StringComparer.Ordinal);
    /// <summary>
    /// The single RibbonGroup inside each popup, keyed by popup id. It is cleared and refilled on
    /// every rebuild.
    /// </summary>
    private readonly Dictionary<string, RibbonGroup> popupGroups = new(StringComparer.Ordinal);
    /// <summary>
    /// Reverse map from a control instance to its item id. Every ribbon-level handler uses it to
    /// decide whether a visual is a customizable item. Entries are added but never removed.
    /// </summary>
    private readonly Dictionary<object, string> controlItemIds = new();
    /// <summary>
    /// Each toolbar is stored with the exact delegate attached to it, so RemoveLayoutObservers can
    /// detach that delegate before the toolbars are discarded.
    /// </summary>
    private readonly List<(DockableToolBar ToolBar, EventHandler<AvaloniaPropertyChangedEventArgs> Handler)> layoutObservers = new();
    /// <summary>
    /// True while ApplyProfile runs. CaptureToolBarLayout checks it so that property values set
    /// during a rebuild are not copied back into the profile and saved.
    /// </summary>
    private bool applying;
    private bool disposed;
    private Point ribbonDragStartPoint;
    /// <summary>
    /// The originating press event, kept because DoDragDropAsync needs the pointer event that
    /// started the drag.
    /// </summary>
    private PointerPressedEventArgs? ribbonPress;
    /// <summary>
    /// Set for the whole drag, so the left-button release that ends a drag is not also treated as a
    /// click-to-move.
    /// </summary>
    private bool ribbonDragInProgress;
    /// <summary>
    /// Item that received the left press. It is cleared once a drag starts, which ends the
    /// movement-threshold checks for that press.
    /// </summary>
    private Control? ribbonDragStartElement;
    /// <summary>
    /// First half of a click-to-move: the picked item's id and its element, which is dimmed until
    /// the move completes or is cancelled.
    /// </summary>
    private string? pendingMoveItemId;
    private Control? pendingMoveElement;

    public CustomizationUIRuntime(
        DockableToolBarHost toolbarHost,
        RibbonQuickAccessToolBar quickAccessToolBar,
        Ribbon ribbon)
    {
        this.toolbarHost = toolbarHost ?? throw new ArgumentNullException(nameof(toolbarHost));
        this.quickAccessToolBar = quickAccessToolBar ?? throw new ArgumentNullException(nameof(quickAccessToolBar));
        this.ribbon = ribbon ?? throw new ArgumentNullException(nameof(ribbon));
        // Must run before ApplyProfile below, because a rebuild clears the groups and the built-in
        // arrangement can then no longer be read from the ribbon.
        factoryRibbonLayout = CaptureDefaultRibbonLayout();
        VPGAUI.CustomizeUI.CustomizationChanged += OnCustomizationChanged;
        VPGAUI.CustomizeUI.CustomizeModeChanged += OnCustomizeModeChanged;

        // All handlers use tunnel routing, so they see events before the item controls do. Each
        // handler resolves the event source to the nearest registered item before it delegates.
        DragDrop.SetAllowDrop(this.ribbon, true);
        ribbon.AddHandler(InputElement.KeyDownEvent, Ribbon_PreviewKeyDown, RoutingStrategies.Tunnel);
        ribbon.AddHandler(InputElement.PointerPressedEvent, Ribbon_PreviewMouseLeftButtonDown, RoutingStrategies.Tunnel);
        ribbon.AddHandler(InputElement.PointerMovedEvent, Ribbon_PreviewMouseMove, RoutingStrategies.Tunnel);
        ribbon.AddHandler(InputElement.PointerReleasedEvent, Ribbon_PreviewMouseLeftButtonUp, RoutingStrategies.Tunnel);
        // Both release handlers share the same routed event. Each one filters by the button that
        // started the press.
        ribbon.AddHandler(InputElement.PointerReleasedEvent, Ribbon_PreviewMouseRightButtonUp, RoutingStrategies.Tunnel);
        ribbon.AddHandler(DragDrop.DragOverEvent, Ribbon_DragOver, RoutingStrategies.Tunnel);
        ribbon.AddHandler(DragDrop.DropEvent, Ribbon_Drop, RoutingStrategies.Tunnel);
        ApplyProfile();
    }

    /// <summary>
    /// Leaving customize mode drops any half-finished click-to-move and restores the picked item's
    /// opacity.
    /// </summary>
    private void OnCustomizeModeChanged()
    {
        if (!VPGAUI.CustomizeUI.IsCustomizeModeActive)
            CancelPendingMove();
    }

    private void Ribbon_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape cancels only a pending click-to-move. A drag in progress is not affected here.
        if (e.Key == Key.Escape && pendingMoveItemId != null)
            CancelPendingMove();
    }

    private void Ribbon_PreviewMouseLeftButtonDown(object? sender, PointerPressedEventArgs e)
    {
        if (FindRegisteredRibbonElement(e.Source as AvaloniaObject) is { } registered)
            RibbonControl_PreviewMouseLeftButtonDown(registered, e);
    }

    private void Ribbon_PreviewMouseMove(object? sender, PointerEventArgs e)
    {
        if (FindRegisteredRibbonElement(e.Source as AvaloniaObject) is { } registered)
            RibbonControl_PreviewMouseMove(registered, e);
    }

    private void Ribbon_PreviewMouseLeftButtonUp(object? sender, PointerReleasedEventArgs e)
    {
        // A release that ends a drag is left to Drop. Otherwise the drop target would also be
        // taken as the second click of a click-to-move.
        if (e.InitialPressMouseButton != MouseButton.Left || ribbonDragInProgress)
            return;
        if (FindRegisteredRibbonElement(e.Source as AvaloniaObject) is { } registered)
            RibbonControl_PreviewMouseLeftButtonUp(registered, e);
    }

    private void Ribbon_PreviewMouseRightButtonUp(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Right || !VPGAUI.CustomizeUI.IsCustomizeModeActive)
            return;
        // Only registered items get the customization menu. Clicks on fixed controls and captions
        // fall through to normal handling.
        if (FindRegisteredRibbonElement(e.Source as AvaloniaObject) is not { } registered ||
            !controlItemIds.TryGetValue(registered, out var itemId))
            return;
        // Any pending pick is dropped first, because the menu's commands rebuild the ribbon and
        // would leave the dimmed element detached. Marking the event handled keeps the release
        // from reaching the item itself.
        CancelPendingMove();
        e.Handled = true;
        var menu = CreateRibbonContextMenu(itemId);
        menu.PlacementTarget = registered;
        menu.Open(registered);
    }

    private void Ribbon_DragOver(object? sender, DragEventArgs e)
    {
        if (FindRegisteredRibbonElement(e.Source as AvaloniaObject) is { } registered)
            RibbonControl_DragOver(registered, e);
    }

    private void Ribbon_Drop(object? sender, DragEventArgs e)
    {
        if (FindRegisteredRibbonElement(e.Source as AvaloniaObject) is { } registered)
            RibbonControl_Drop(registered, e);
    }

    /// <summary>
    /// When called off the UI thread, the method posts itself at Loaded priority and returns, so
    /// all control changes happen on the UI thread. When customization is disabled, the ribbon
    /// reverts to the captured factory layout and the persistent toolbars are removed, while the
    /// quick access toolbar is still built from the profile.
    /// </summary>
    public void ApplyProfile()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(ApplyProfile, DispatcherPriority.Loaded);
            return;
        }

        // Covers all three rebuilds, including the toolbar rebuild, whose property assignments
        // would otherwise be saved back into the profile.
        applying = true;
        try
        {
            var profile = VPGAUI.CustomizeUI.GetSingleton;
            if (!profile.IsCustomizationEnabled)
            {
                RebuildRibbon(factoryRibbonLayout);
                RebuildQuickAccessToolBar(profile);
                RemoveLayoutObservers();
                toolbarHost.Items.Clear();
                return;
            }
            RebuildRibbon(profile);
            RebuildQuickAccessToolBar(profile);
            RebuildPersistentToolBars(profile);
        }
        finally
        {
            applying = false;
        }
    }

    /// <summary>
    /// Tabs and groups are numbered only among items of the matching type, so an item of another
    /// type does not shift the numbers. A tab named "Home" gets the id "tab/Home", while an unnamed
    /// third tab gets "tab/2". Tabs with no capturable group are left out, and the finished layout
    /// is also registered as the profile's default.
    /// </summary>
    private VPGAUI.RibbonLayoutDefinition CaptureDefaultRibbonLayout()
    {
        var layout = new VPGAUI.RibbonLayoutDefinition();
        var tabIndex = 0;
        foreach (var candidate in ribbon.Items)
        {
            if (candidate is not RibbonTabItem tab)
                continue;

            var tabId = GetControlId(tab, "tab", tabIndex++);
            var tabDefinition = new VPGAUI.RibbonTabDefinition
            {
                Id = tabId,
                Label = tab.Label ?? tabId
            };

            var groupIndex = 0;
            foreach (var groupCandidate in tab.Items)
            {
                if (groupCandidate is not RibbonGroup group)
                    continue;
                var definition = CaptureRibbonGroup(group, tabId, groupIndex++);
                if (definition != null)
                    tabDefinition.Groups.Add(definition);
            }

            if (tabDefinition.Groups.Count > 0)
                layout.Tabs.Add(tabDefinition);
        }

        VPGAUI.CustomizeUI.RegisterDefaultRibbonLayout(layout);
        return layout;
    }

    /// <summary>
    /// A group that holds any control other than a button or popup is left out of both the layout
    /// and ribbonGroups, so rebuilds never touch it. Each RibbonControlGroup becomes one row, and a
    /// loose button becomes a row of its own in MediumWithText mode.
    /// </summary>
    private VPGAUI.RibbonGroupDefinition? CaptureRibbonGroup(RibbonGroup group, string tabId, int groupIndex)
    {
        if (ContainsFixedRibbonControls(group))
            return null;

        var groupId = GetControlId(group, tabId + "/group", groupIndex);
        var definition = new VPGAUI.RibbonGroupDefinition
        {
            Id = groupId,
            Label = group.Label ?? groupId
        };

        var rowIndex = 0;
        foreach (var candidate in group.Items)
        {
            // rowIndex advances for every control group, even one that yields no items. For
            // example, the button "Copy" in the second row of group "tab/Home/group/Edit" gets the
            // id "tab/Home/group/Edit/row1/button/Copy".
            if (candidate is RibbonControlGroup controlGroup)
            {
                var row = CaptureControlRow(controlGroup, groupId, rowIndex++);
                if (row.Items.Count > 0)
                    definition.Rows.Add(row);
            }
            else if (CaptureItem(candidate, groupId + "/row" + rowIndex, 0, VPGAUI.RibbonItemDisplayMode.MediumWithText)
                     is { } item)
            {
                definition.Rows.Add(new VPGAUI.RibbonControlRowDefinition
                {
                    Items = new List<VPGAUI.RibbonItemDefinition> { item }
                });
                // Loose items advance the row number only when they were captured, so skipped
                // controls leave no gap.
                rowIndex++;
            }
        }

        if (definition.Rows.Count == 0)
            return null;

        // A group is registered only when it is kept, which ties rebuild ownership to the captured
        // layout.
        ribbonGroups[groupId] = group;
        return definition;
    }

    /// <summary>
    /// Looks one level into control groups. Any item that is not a button or popup marks the group
    /// as fixed.
    /// </summary>
    private static bool ContainsFixedRibbonControls(RibbonGroup group)
    {
        foreach (var candidate in group.Items)
        {
            if (candidate is RibbonControlGroup controlGroup)
            {
                foreach (var item in controlGroup.Items)
                    if (item is not BarButton and not BarPopupButton)
                        return true;
            }
            else if (candidate is not BarButton and not BarPopupButton)
            {
                return true;
            }
        }

        return false;
    }

    private VPGAUI.RibbonControlRowDefinition CaptureControlRow(
        RibbonControlGroup controlGroup,
        string ownerId,
        int rowIndex)
    {
        // The row's variant behavior sets one display mode for every item in that row.
        var displayMode = GetDisplayMode(controlGroup.ItemVariantBehavior);
        var row = new VPGAUI.RibbonControlRowDefinition();
        var itemIndex = 0;
        foreach (var candidate in controlGroup.Items)
        {
            if (CaptureItem(candidate, ownerId + "/row" + rowIndex, itemIndex++, displayMode) is { } item)
                row.Items.Add(item);
        }
        return row;
    }

    private VPGAUI.RibbonItemDefinition? CaptureItem(
        object candidate,
        string ownerId,
        int itemIndex,
        VPGAUI.RibbonItemDisplayMode defaultDisplayMode)
    {
        // A popup is registered in both lookup maps. Only the first RibbonGroup among its items is
        // captured, each of that group's control groups becomes a popup row, and the row ids are
        // prefixed with the popup id.
        if (candidate is BarPopupButton popup)
        {
            var popupId = GetControlId(popup, ownerId + "/popup", itemIndex);
            ribbonPopups[popupId] = popup;
            controlItemIds[popup] = popupId;
            var definition = new VPGAUI.RibbonItemDefinition
            {
                Id = popupId,
                Kind = VPGAUI.RibbonItemKind.Popup,
                CommandName = (popup.Command as AvaloniaUI.UiCommand)?.Name ?? string.Empty,
                Label = popup.Label ?? popupId,
                DisplayMode = defaultDisplayMode
            };
            foreach (var itemCandidate in popup.Items)
            {
                if (itemCandidate is not RibbonGroup group)
                    continue;
                popupGroups[popupId] = group;
                var rowIndex = 0;
                foreach (var row in group.Items)
                {
                    if (row is RibbonControlGroup controlGroup)
                        definition.PopupRows.Add(CaptureControlRow(controlGroup, popupId, rowIndex++));
                }
                break;
            }
            return definition;
        }

        if (candidate is BarButton button)
        {
            var buttonId = GetControlId(button, ownerId + "/button", itemIndex);
            // Buttons inside popups are also registered here, under ids that start with their
            // popup's id, so they can be moved like any other item.
            ribbonButtons[buttonId] = button;
            controlItemIds[button] = buttonId;
            return new VPGAUI.RibbonItemDefinition
            {
                Id = buttonId,
                Kind = VPGAUI.RibbonItemKind.Command,
                CommandName = (button.Command as AvaloniaUI.UiCommand)?.Name ?? string.Empty,
                Label = button.Label ?? buttonId,
                DisplayMode = defaultDisplayMode,
                IsToggle = button is BarToggleButton
            };
        }

        // Anything that is not a button or popup yields no definition.
        return null;
    }

    /// <summary>
    /// The control name is preferred over the position, so named controls keep the same id when
    /// siblings are added before them. A repeated name under the same owner produces the same id,
    /// and the later control replaces the earlier one in the dictionaries.
    /// </summary>
    private static string GetControlId(Control control, string ownerId, int index)
    {
        var name = control?.Name;
        return ownerId + "/" + (string.IsNullOrWhiteSpace(name) ? index.ToString() : name);
    }

    /// <summary>
    /// Behaviors that allow large items map to LargeWithText, and every other behavior, including
    /// unknown values, maps to MediumWithText.
    /// </summary>
    private static VPGAUI.RibbonItemDisplayMode GetDisplayMode(ItemVariantBehavior behavior)
        => behavior switch
        {
            ItemVariantBehavior.AlwaysLarge => VPGAUI.RibbonItemDisplayMode.LargeWithText,
            ItemVariantBehavior.LargeAndMedium => VPGAUI.RibbonItemDisplayMode.LargeWithText,
            ItemVariantBehavior.AlwaysSmall => VPGAUI.RibbonItemDisplayMode.MediumWithText,
            ItemVariantBehavior.AlwaysMedium => VPGAUI.RibbonItemDisplayMode.MediumWithText,
            ItemVariantBehavior.MediumAndSmall => VPGAUI.RibbonItemDisplayMode.MediumWithText,
            _ => VPGAUI.RibbonItemDisplayMode.MediumWithText
        };

    private void RebuildRibbon(VPGAUI.CustomizeUI profile)
    {
        RebuildRibbon(profile.RibbonLayout);
    }

    /// <summary>
    /// Empties every captured group and popup group first, including groups the layout no longer
    /// mentions, so items dropped from the layout disappear. Tab definitions do not create or
    /// reorder tabs; only group labels and contents are applied. One usedItemIds set is shared
    /// across the whole rebuild, so an id listed twice is placed only at its first occurrence,
    /// since a control can have only one parent.
    /// </summary>
    private void RebuildRibbon(VPGAUI.RibbonLayoutDefinition? layout)
    {
        if (layout == null)
            return;

        foreach (var group in ribbonGroups.Values)
            ClearRibbonGroupContent(group);
        foreach (var group in popupGroups.Values)
            ClearRibbonGroupContent(group);

        var usedItemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tabDefinition in layout.Tabs)
        {
            if (tabDefinition?.Groups == null)
                continue;
            foreach (var groupDefinition in tabDefinition.Groups)
            {
                if (groupDefinition == null || !ribbonGroups.TryGetValue(groupDefinition.Id, out var group))
                    continue;

                group.Label = groupDefinition.Label;
                RebuildRibbonRows(group, groupDefinition.Rows, usedItemIds);
            }
        }
    }

    /// <summary>
    /// Builds a new RibbonControlGroup for each row, and rows that resolve to no controls are
    /// dropped. An id is marked as used before it is resolved, so an id that cannot be resolved
    /// still blocks its later duplicates.
    /// </summary>
    private void RebuildRibbonRows(
        RibbonGroup targetGroup,
        List<VPGAUI.RibbonControlRowDefinition>? rows,
        HashSet<string> usedItemIds)
    {
        if (rows == null)
            return;
        foreach (var rowDefinition in rows)
        {
            if (rowDefinition?.Items == null || rowDefinition.Items.Count == 0)
                continue;

            var controls = new List<Control>();
            foreach (var itemDefinition in rowDefinition.Items)
            {
                if (itemDefinition == null || !usedItemIds.Add(itemDefinition.Id))
                    continue;
                if (GetRibbonControl(itemDefinition) is Control control)
                {
                    // Popups get their label and display mode applied, then their inner rows are
                    // rebuilt recursively with the same used set, which keeps an item from
                    // appearing both inside and outside a popup.
                    if (control is BarPopupButton popup)
                    {
                        popup.Label = itemDefinition.Label;
                        global::Teltazo.AvaloniaUI.BarsRibbonFactory.ApplyRibbonPresentation(
                            popup,
                            itemDefinition.DisplayMode);
                        RebuildPopup(popup, itemDefinition, usedItemIds);
                        AttachItemInteractions(popup, itemDefinition.Id);
                    }
                    else if (control is BarButton button)
                    {
                        global::Teltazo.AvaloniaUI.BarsRibbonFactory.ApplyRibbonPresentation(
                            button,
                            itemDefinition.DisplayMode);
                        AttachItemInteractions(button, itemDefinition.Id);
                    }
                    controls.Add(control);
                }
            }

            if (controls.Count == 0)
                continue;
            var row = CreateRibbonControlGroup(rowDefinition);
            foreach (var control in controls)
                row.Items.Add(control);
            targetGroup.Items.Add(row);
        }
    }

    /// <summary>
    /// Popups come only from the captured set, so an unknown popup id yields null and the item is
    /// skipped. A command item reuses its captured or previously created button; otherwise a new
    /// button is created from the command name and cached under the item id, for example "custom/"
    /// plus a GUID.
    /// </summary>
    private Control? GetRibbonControl(VPGAUI.RibbonItemDefinition definition)
    {
        if (definition.Kind == VPGAUI.RibbonItemKind.Popup)
        {
            ribbonPopups.TryGetValue(definition.Id, out var popup);
            return popup;
        }

        if (!ribbonButtons.TryGetValue(definition.Id, out var button))
        {
            button = CreateCustomRibbonButton(definition);
            if (button != null)
            {
                ribbonButtons[definition.Id] = button;
                controlItemIds[button] = definition.Id;
            }
        }
        return button;
    }

    /// <summary>
    /// Returns null when no command with that name is registered, and the caller then leaves the
    /// item out of the row.
    /// </summary>
    private static BarButton? CreateCustomRibbonButton(VPGAUI.RibbonItemDefinition definition)
    {
        if (SolidsSharp.Core.GlobalCore.UICallback.GetCommandByName(definition.CommandName) is AvaloniaUI.UiCommand command)
            return global::Teltazo.AvaloniaUI.BarsRibbonFactory.CreateButton(
                command,
                VariantSize.Medium);
        return null;
    }

    /// <summary>
    /// A popup without a captured inner group is left as it is. Otherwise the popup is emptied and
    /// its group is refilled and put back as the popup's only item.
    /// </summary>
    private void RebuildPopup(BarPopupButton popup, VPGAUI.RibbonItemDefinition definition, HashSet<string> usedItemIds)
    {
        if (!popupGroups.TryGetValue(definition.Id, out var popupGroup))
            return;
        popup.Items.Clear();
        ClearRibbonGroupContent(popupGroup);
        RebuildRibbonRows(popupGroup, definition.PopupRows, usedItemIds);
        popup.Items.Add(popupGroup);
    }

    /// <summary>
    /// Each old row is cleared before the group itself. This detaches the reused buttons from their
    /// previous parents so they can be added to the new rows.
    /// </summary>
    private static void ClearRibbonGroupContent(RibbonGroup group)
    {
        for (var controlIndex = 0; controlIndex < group.Items.Count; controlIndex++)
            if (group.Items[controlIndex] is RibbonControlGroup row)
                row.Items.Clear();
        group.Items.Clear();
    }

    /// <summary>
    /// Callers pass only rows that produced at least one control. A row whose items ask for
    /// different display modes gets ItemVariantBehavior.All; otherwise the shared mode chooses the
    /// variant size passed to the factory.
    /// </summary>
    private static RibbonControlGroup CreateRibbonControlGroup(VPGAUI.RibbonControlRowDefinition row)
    {
        var displayMode = row.Items[0].DisplayMode;
        foreach (var item in row.Items)
            if (item.DisplayMode != displayMode)
                return new RibbonControlGroup { ItemVariantBehavior = ItemVariantBehavior.All };

        return global::Teltazo.AvaloniaUI.BarsRibbonFactory.CreateControlGroup(
            displayMode == VPGAUI.RibbonItemDisplayMode.LargeWithText ||
            displayMode == VPGAUI.RibbonItemDisplayMode.MediumWithText
                ? VariantSize.Large
                : displayMode == VPGAUI.RibbonItemDisplayMode.MediumWithText
                    ? VariantSize.Medium
                    : VariantSize.Small);
    }

    /// <summary>
    /// Recreated from command names on every apply with new small button instances. Names that no
    /// longer resolve to a command are skipped.
    /// </summary>
    private void RebuildQuickAccessToolBar(VPGAUI.CustomizeUI profile)
    {
        quickAccessToolBar.Items.Clear();
        foreach (var commandName in profile.QuickAccessCommands)
        {
            if (SolidsSharp.Core.GlobalCore.UICallback.GetCommandByName(commandName) is not AvaloniaUI.UiCommand command)
                continue;
            quickAccessToolBar.Items.Add(global::Teltazo.AvaloniaUI.BarsRibbonFactory.CreateButton(
                command,
                VariantSize.Small));
        }
    }

    /// <summary>
    /// Observers are detached before the old toolbars are dropped. On the new toolbars the initial
    /// values are set before any observer exists, and the observer is attached only after the
    /// toolbar is added to the host.
    /// </summary>
    private void RebuildPersistentToolBars(VPGAUI.CustomizeUI profile)
    {
        RemoveLayoutObservers();
        toolbarHost.Items.Clear();

        foreach (var definition in profile.PersistentToolBars)
        {
            var toolBar = new DockableToolBar
            {
                Key = definition.Id,
                Title = definition.Title,
                Placement = definition.Placement,
                LineIndex = definition.LineIndex,
                SortOrder = definition.SortOrder,
                Offset = definition.Offset,
                IsFloating = definition.IsFloating,
                FloatingLocation = new Point(definition.FloatingLeft, definition.FloatingTop),
                IsVisible = definition.IsVisible
            };
            foreach (var commandName in definition.CommandNames)
            {
                if (SolidsSharp.Core.GlobalCore.UICallback.GetCommandByName(commandName) is not AvaloniaUI.UiCommand command)
                    continue;
                toolBar.Items.Add(global::Teltazo.AvaloniaUI.BarsRibbonFactory.CreateButton(
                    command,
                    VariantSize.Small));
            }
            toolbarHost.Items.Add(toolBar);
            // Attached after the toolbar is added, so placement changes the host makes while
            // adding it are not copied back into the profile.
            ObserveLayout(toolBar);
        }
    }

    /// <summary>
    /// Reacts only to layout properties. Title is not watched, but it is copied along whenever one
    /// of these properties fires.
    /// </summary>
    private void ObserveLayout(DockableToolBar toolBar)
    {
        EventHandler<AvaloniaPropertyChangedEventArgs> handler = (_, args) =>
        {
            if (args.Property == DockableToolBar.PlacementProperty ||
                args.Property == DockableToolBar.LineIndexProperty ||
                args.Property == DockableToolBar.SortOrderProperty ||
                args.Property == DockableToolBar.OffsetProperty ||
                args.Property == DockableToolBar.IsFloatingProperty ||
                args.Property == DockableToolBar.FloatingLocationProperty ||
                args.Property == Visual.IsVisibleProperty)
            {
                CaptureToolBarLayout(toolBar);
            }
        };
        toolBar.PropertyChanged += handler;
        layoutObservers.Add((toolBar, handler));
    }

    /// <summary>
    /// Matches the toolbar to its definition by Key and the definition's Id, and ignores toolbars
    /// that are not in the profile. Every layout field is copied back before the profile is saved.
    /// </summary>
    private void CaptureToolBarLayout(DockableToolBar toolBar)
    {
        if (applying)
            return;
        var profile = VPGAUI.CustomizeUI.GetSingleton;
        var definition = profile.PersistentToolBars.Find(item => item.Id == toolBar.Key);
        if (definition == null)
            return;

        definition.Title = toolBar.Title;
        definition.Placement = toolBar.Placement;
        definition.LineIndex = toolBar.LineIndex;
        definition.SortOrder = toolBar.SortOrder;
        definition.Offset = toolBar.Offset;
        definition.IsFloating = toolBar.IsFloating;
        definition.IsVisible = toolBar.IsVisible;
        definition.FloatingLeft = toolBar.FloatingLocation.X;
        definition.FloatingTop = toolBar.FloatingLocation.Y;
        VPGAUI.CustomizeUI.SaveUICustomization(false);
    }

    private void RemoveLayoutObservers()
    {
        foreach (var observer in layoutObservers)
            observer.ToolBar.PropertyChanged -= observer.Handler;
        layoutObservers.Clear();
    }

    private void OnCustomizationChanged() => ApplyProfile();

    /// <summary>
    /// Only records the control-to-id mapping. All interaction is handled by the ribbon-level
    /// handlers, so no per-control handlers are added.
    /// </summary>
    private void AttachItemInteractions(Control element, string itemId)
    {
        controlItemIds[element] = itemId;
    }

    /// <summary>
    /// Each menu action captures the item id, not the control, so the action still works after a
    /// rebuild has replaced the rows.
    /// </summary>
    private ContextMenu CreateRibbonContextMenu(string itemId)
    {
        return new ContextMenu
        {
            Items =
            {
                CreateRibbonMenuItem("Move or Add Command Before...", () => MoveOrAddRibbonCommandRelative(itemId, before: true)),
                CreateRibbonMenuItem("Move or Add Command After...", () => MoveOrAddRibbonCommandRelative(itemId, before: false)),
                new Separator(),
                CreateRibbonMenuItem("Remove from Ribbon", () => RemoveRibbonItem(itemId))
            }
        };
    }

    private static MenuItem CreateRibbonMenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Walks up the visual parents from the event source until it reaches a registered control, so
    /// a click on a button's icon or text resolves to the button. A source that is not a Visual
    /// ends the search.
    /// </summary>
    private Control? FindRegisteredRibbonElement(AvaloniaObject? source)
    {
        while (source is not null)
        {
            if (source is Control control && controlItemIds.ContainsKey(control))
                return control;
            source = source is Visual visual ? Avalonia.VisualTree.VisualExtensions.GetVisualParent(visual) : null;
        }

        return null;
    }

    /// <summary>
    /// Records the press as a possible drag or click-to-move. Marking it handled in the tunnel
    /// phase keeps the item from also acting on the press while customizing.
    /// </summary>
    private void RibbonControl_PreviewMouseLeftButtonDown(object sender, PointerPressedEventArgs e)
    {
        if (!VPGAUI.CustomizeUI.IsCustomizeModeActive)
            return;

        if (!e.GetCurrentPoint(ribbon).Properties.IsLeftButtonPressed)
            return;

        ribbonPress = e;
        ribbonDragStartPoint = e.GetPosition(null);
        ribbonDragStartElement = sender as Control;
        e.Handled = true;
    }

    /// <summary>
    /// A drag starts only for the item that was pressed, and only once the pointer has moved at
    /// least the system minimum on either axis. If both minimums were 4, a move of (3,3) stays a
    /// click, while a move of (5,0) starts a drag. The start element is cleared before the await so
    /// that move events during the drag cannot start a second drag.
    /// </summary>
    private async void RibbonControl_PreviewMouseMove(object? sender, PointerEventArgs e)
    {
        if (!VPGAUI.CustomizeUI.IsCustomizeModeActive ||
            !e.GetCurrentPoint(ribbon).Properties.IsLeftButtonPressed ||
            ribbonDragStartElement == null ||
            sender != ribbonDragStartElement ||
            !controlItemIds.TryGetValue(ribbonDragStartElement, out var itemId))
            return;

        var point = e.GetPosition(null);
        if (Math.Abs(point.X - ribbonDragStartPoint.X) < global::Teltazo.AvaloniaUI.SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(point.Y - ribbonDragStartPoint.Y) < global::Teltazo.AvaloniaUI.SystemParameters.MinimumVerticalDragDistance)
            return;

        CancelPendingMove();
        ribbonDragStartElement = null;
        var press = ribbonPress;
        if (press == null)
            return;

        var transfer = new DataTransfer();
        transfer.Add(DataTransferItem.Create(RibbonItemDragFormat, itemId));
        ribbonDragInProgress = true;
        try
        {
            await DragDrop.DoDragDropAsync(
                press,
                transfer,
                DragDropEffects.Move);
        }
        finally
        {
            ribbonDragInProgress = false;
            ribbonPress = null;
        }
    }

    /// <summary>
    /// Implements click-to-move. The first click picks the source, clicking the same item again
    /// cancels, and clicking another item moves the source next to it using the release position.
    /// The distance check rejects a release far from the press while a press is still recorded.
    /// </summary>
    private void RibbonControl_PreviewMouseLeftButtonUp(object? sender, PointerReleasedEventArgs e)
    {
        if (!VPGAUI.CustomizeUI.IsCustomizeModeActive ||
            sender is not Control target ||
            !controlItemIds.TryGetValue(target, out var targetItemId))
            return;

        var releasePoint = e.GetPosition(null);
        if (ribbonDragStartElement != null &&
            (Math.Abs(releasePoint.X - ribbonDragStartPoint.X) >= global::Teltazo.AvaloniaUI.SystemParameters.MinimumHorizontalDragDistance ||
             Math.Abs(releasePoint.Y - ribbonDragStartPoint.Y) >= global::Teltazo.AvaloniaUI.SystemParameters.MinimumVerticalDragDistance))
            return;

        e.Handled = true;
        if (pendingMoveItemId == null)
        {
            pendingMoveItemId = targetItemId;
            pendingMoveElement = target;
            // Half opacity marks the picked item until CancelPendingMove restores it.
            target.Opacity = 0.5;
            return;
        }
        if (pendingMoveItemId == targetItemId)
        {
            CancelPendingMove();
            return;
        }

        var sourceItemId = pendingMoveItemId;
        // The pick is cleared before moving because the move rebuilds the ribbon.
        CancelPendingMove();
        MoveRibbonItem(sourceItemId, targetItemId, target, e.GetPosition(target));
    }

    private void CancelPendingMove()
    {
        if (pendingMoveElement != null)
            pendingMoveElement.Opacity = 1;
        pendingMoveItemId = null;
        pendingMoveElement = null;
    }

    /// <summary>
    /// Allows Move only when the payload is a ribbon item id and the pointer is over a different
    /// registered item. The event is marked handled so the item's own drag handling does not change
    /// the effect.
    /// </summary>
    private void RibbonControl_DragOver(object? sender, DragEventArgs e)
    {
        if (!VPGAUI.CustomizeUI.IsCustomizeModeActive)
            return;

        var sourceItemId = e.DataTransfer.TryGetValue(RibbonItemDragFormat);
        var canMove = sourceItemId != null &&
            sender is Control target &&
            controlItemIds.TryGetValue(target, out var targetItemId) &&
            sourceItemId != targetItemId;
        e.DragEffects = canMove ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void RibbonControl_Drop(object? sender, DragEventArgs e)
    {
        if (!VPGAUI.CustomizeUI.IsCustomizeModeActive)
            return;

        e.Handled = true;
        var sourceItemId = e.DataTransfer.TryGetValue(RibbonItemDragFormat);
        if (sourceItemId == null ||
            sender is not Control target ||
            !controlItemIds.TryGetValue(target, out var targetItemId))
        {
            // A drop without a ribbon item id or a registered target reports no effect.
            e.DragEffects = DragDropEffects.None;
            return;
        }
        e.DragEffects = MoveRibbonItem(sourceItemId, targetItemId, target, e.GetPosition(target))
            ? DragDropEffects.Move
            : DragDropEffects.None;
    }

    /// <summary>
    /// Finds both items in the profile's lists. Dropping onto a popup appends the source to the
    /// popup's last row, creating that row if needed; otherwise the source goes before or after the
    /// target, depending on which half of the target holds the pointer. That split is horizontal
    /// for wide controls and vertical for tall ones. The profile is then saved and the ribbon
    /// rebuilt.
    /// </summary>
    private bool MoveRibbonItem(
        string sourceItemId,
        string targetItemId,
        Control targetElement,
        Point positionInTarget)
    {
        if (sourceItemId == targetItemId)
            return false;

        var profile = VPGAUI.CustomizeUI.GetSingleton;
        if (!TryFindRibbonItem(profile, sourceItemId, out var sourceList, out var sourceIndex) ||
            !TryFindRibbonItem(profile, targetItemId, out var targetList, out var targetIndex))
            return false;

        var source = sourceList[sourceIndex];
        var target = targetList[targetIndex];
        if (target.Kind == VPGAUI.RibbonItemKind.Popup)
        {
            var rows = target.PopupRows ??= new List<VPGAUI.RibbonControlRowDefinition>();
            if (rows.Count == 0)
                rows.Add(new VPGAUI.RibbonControlRowDefinition());
            var row = rows[rows.Count - 1];
            row.Items ??= new List<VPGAUI.RibbonItemDefinition>();
            sourceList.RemoveAt(sourceIndex);
            row.Items.Add(source);
        }
        else
        {
            // For a target 60 wide and 22 high, a pointer at x 40 is in the right half, so the
            // source is inserted after the target.
            var insertAfter = positionInTarget.X > targetElement.Bounds.Width / 2;
            if (targetElement.Bounds.Height > targetElement.Bounds.Width)
                insertAfter = positionInTarget.Y > targetElement.Bounds.Height / 2;

            var insertAt = targetList.IndexOf(target);
            sourceList.RemoveAt(sourceIndex);
            // Removing the source from the same list shifts later indexes down by one. Moving A
            // after C in [A,B,C] gives insertAt 2, then 1 after the removal, then 2 for "after",
            // which yields [B,C,A].
            if (ReferenceEquals(sourceList, targetList) && sourceIndex < insertAt)
                insertAt--;
            if (insertAfter)
                insertAt++;
            // Clamped so the inserted position stays within the list, from its start to its end.
            insertAt = Math.Max(0, Math.Min(insertAt, targetList.Count));
            targetList.Insert(insertAt, source);
        }
        VPGAUI.CustomizeUI.SaveUICustomization(false);
        RebuildRibbon(profile);
        return true;
    }

    /// <summary>
    /// Asks the user for commands, then moves each chosen command next to the target if it already
    /// exists in the layout, or otherwise creates a new item with a GUID id. The target's index is
    /// looked up again each time, because removing a source from the same list can shift it.
    /// Choosing X and Y "after" T in [T] gives [T,X,Y], and choosing them "before" T gives [X,Y,T],
    /// so the chosen order is kept.
    /// </summary>
    private void MoveOrAddRibbonCommandRelative(string itemId, bool before)
    {
        var profile = VPGAUI.CustomizeUI.GetSingleton;
        if (!TryFindRibbonItem(profile, itemId, out var targetList, out var targetIndex))
            return;
        var target = targetList[targetIndex];

        var commandNames = SelectRibbonCommands();
        if (commandNames.Count == 0)
            return;

        var offset = before ? 0 : 1;
        foreach (var commandName in commandNames)
        {
            VPGAUI.RibbonItemDefinition definition;
            if (TryFindRibbonCommand(profile, commandName, out var sourceList, out var sourceIndex))
            {
                definition = sourceList[sourceIndex];
                // The target itself is never moved relative to itself.
                if (ReferenceEquals(definition, target))
                    continue;
                sourceList.RemoveAt(sourceIndex);
            }
            else
            {
                definition = new VPGAUI.RibbonItemDefinition
                {
                    Id = "custom/" + Guid.NewGuid().ToString("N"),
                    Kind = VPGAUI.RibbonItemKind.Command,
                    CommandName = commandName,
                    Label = ResolveCommandLabel(commandName),
                    DisplayMode = VPGAUI.RibbonItemDisplayMode.MediumWithText
                };
            }

            var insertAt = targetList.IndexOf(target) + offset;
            targetList.Insert(insertAt, definition);
            if (!before)
                offset++;
        }

        VPGAUI.CustomizeUI.SaveUICustomization(false);
        RebuildRibbon(profile);
    }

    /// <summary>
    /// Only the definition is removed. The control stays cached under its id and comes back if the
    /// item reappears in the layout.
    /// </summary>
    private void RemoveRibbonItem(string itemId)
    {
        var profile = VPGAUI.CustomizeUI.GetSingleton;
        if (!TryFindRibbonItem(profile, itemId, out var list, out var index))
            return;
        list.RemoveAt(index);
        VPGAUI.CustomizeUI.SaveUICustomization(false);
        RebuildRibbon(profile);
    }

    /// <summary>
    /// The dialog is owned by the open customize window when there is one, otherwise by the main
    /// window. Null or blank command names are skipped, so a cancelled dialog yields an empty list.
    /// </summary>
    private static List<string> SelectRibbonCommands()
    {
        var result = new List<string>();
        using var dialog = new AvaloniaUI.CustomizeUISelectCommandWindow();
        Window? customizeWindow = null;
        if (Avalonia.Application.Current is { } app && app.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            foreach (var window in lifetime.Windows)
            {
                if (window is AvaloniaUI.CustomizeUIWindow)
                {
                    customizeWindow = window;
                    break;
                }
            }
        }
        dialog.Owner = customizeWindow ?? SolidsSharp.Core.GlobalCore.UICallback.GetMainWindow() as Window;
        dialog.ShowDialog();
        if (dialog.SelectedCommands != null)
        {
            foreach (var command in dialog.SelectedCommands)
            {
                if (command != null && !string.IsNullOrWhiteSpace(command.Name))
                    result.Add(command.Name!);
            }
        }
        return result;
    }

    /// <summary>
    /// Falls back to the command name when the command is unknown or has a blank label.
    /// </summary>
    private static string ResolveCommandLabel(string commandName)
    {
        var command = SolidsSharp.Core.GlobalCore.UICallback.GetCommandByName(commandName) as AvaloniaUI.UiCommand;
        return string.IsNullOrWhiteSpace(command?.Label) ? commandName : command.Label!;
    }

    /// <summary>
    /// Searches tabs and groups in order and returns the first item with a matching id. The
    /// returned list is the profile's own row list, so callers edit the profile in place. Null
    /// tabs, groups and rows are tolerated.
    /// </summary>
    private static bool TryFindRibbonItem(
        VPGAUI.CustomizeUI profile,
        string itemId,
        out List<VPGAUI.RibbonItemDefinition>? items,
        out int index)
    {
        items = null;
        index = -1;
        foreach (var tab in profile.RibbonLayout?.Tabs ?? new List<VPGAUI.RibbonTabDefinition?>())
        {
            foreach (var group in tab?.Groups ?? new List<VPGAUI.RibbonGroupDefinition?>())
                if (TryFindRibbonItemInRows(group?.Rows, itemId, out items, out index))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// A row's own items are checked before its popups are searched, and nested popups are searched
    /// recursively.
    /// </summary>
    private static bool TryFindRibbonItemInRows(
        List<VPGAUI.RibbonControlRowDefinition?>? rows,
        string itemId,
        out List<VPGAUI.RibbonItemDefinition>? items,
        out int index)
    {
        items = null;
        index = -1;
        foreach (var row in rows ?? new List<VPGAUI.RibbonControlRowDefinition?>())
        {
            if (row?.Items == null)
                continue;
            for (var i = 0; i < row.Items.Count; i++)
            {
                if (row.Items[i]?.Id == itemId)
                {
                    items = row.Items;
                    index = i;
                    return true;
                }
            }
            foreach (var item in row.Items)
                if (item != null && item.Kind == VPGAUI.RibbonItemKind.Popup &&
                    TryFindRibbonItemInRows(item.PopupRows, itemId, out items, out index))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first Command item whose name matches ordinally. Unlike the id search, popups
    /// are searched as they are met in item order.
    /// </summary>
    private static bool TryFindRibbonCommand(
        VPGAUI.CustomizeUI profile,
        string commandName,
        out List<VPGAUI.RibbonItemDefinition>? items,
        out int index)
    {
        items = null;
        index = -1;
        foreach (var tab in profile.RibbonLayout?.Tabs ?? new List<VPGAUI.RibbonTabDefinition?>())
        {
            foreach (var group in tab?.Groups ?? new List<VPGAUI.RibbonGroupDefinition?>())
                if (TryFindRibbonCommandInRows(group?.Rows, commandName, out items, out index))
                    return true;
        }
        return false;
    }

    private static bool TryFindRibbonCommandInRows(
        List<VPGAUI.RibbonControlRowDefinition?>? rows,
        string commandName,
        out List<VPGAUI.RibbonItemDefinition>? items,
        out int index)
    {
        items = null;
        index = -1;
        foreach (var row in rows ?? new List<VPGAUI.RibbonControlRowDefinition?>())
        {
            if (row?.Items == null)
                continue;
            for (var i = 0; i < row.Items.Count; i++)
            {
                var item = row.Items[i];
                if (item?.Kind == VPGAUI.RibbonItemKind.Command &&
                    string.Equals(item.CommandName, commandName, StringComparison.Ordinal))
                {
                    items = row.Items;
                    index = i;
                    return true;
                }
                if (item?.Kind == VPGAUI.RibbonItemKind.Popup &&
                    TryFindRibbonCommandInRows(item.PopupRows, commandName, out items, out index))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A second call does nothing. Dispose detaches the profile events, ribbon handlers and toolbar
    /// observers and restores a dimmed item, but leaves the ribbon and toolbar contents as they
    /// are.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        VPGAUI.CustomizeUI.CustomizationChanged -= OnCustomizationChanged;
        VPGAUI.CustomizeUI.CustomizeModeChanged -= OnCustomizeModeChanged;
        ribbon.RemoveHandler(InputElement.KeyDownEvent, Ribbon_PreviewKeyDown);
        ribbon.RemoveHandler(InputElement.PointerPressedEvent, Ribbon_PreviewMouseLeftButtonDown);
        ribbon.RemoveHandler(InputElement.PointerMovedEvent, Ribbon_PreviewMouseMove);
        ribbon.RemoveHandler(InputElement.PointerReleasedEvent, Ribbon_PreviewMouseLeftButtonUp);
        ribbon.RemoveHandler(InputElement.PointerReleasedEvent, Ribbon_PreviewMouseRightButtonUp);
        ribbon.RemoveHandler(DragDrop.DragOverEvent, Ribbon_DragOver);
        ribbon.RemoveHandler(DragDrop.DropEvent, Ribbon_Drop);
        CancelPendingMove();
        RemoveLayoutObservers();
    }
}
