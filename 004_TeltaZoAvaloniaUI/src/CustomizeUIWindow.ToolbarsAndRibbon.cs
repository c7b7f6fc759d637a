/*
 * Provides the toolbar, quick access and ribbon pages of the customize window, and edits the
 * collections held by workingCopy in place. Each page follows the same cycle: a handler changes
 * the model lists, then a Refresh method clears and rebuilds the matching list or tree from those
 * lists and selects an entry again by tag, id or index. The shared refreshing flag is raised while
 * a page is rebuilt, so selection and value handlers that check it skip writing back values set by
 * code. The ribbon tree supports drag and drop: a press and a move start a drag that carries an
 * item Id, and the drop locates that item again in the model before moving it between rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI {
    public partial class CustomizeUIWindow : ApplicationWindow {
        #region commands
        /// <summary>
        /// Opens the command picker with this window as owner and collects the names of the picked
        /// commands. Null entries and entries whose Name is null or whitespace are skipped. If the
        /// picker reports no selection, an empty list is returned, so callers can loop over the
        /// result without a null check.
        /// </summary>
        private List<string> SelectCommands() {
            List<string> selectedCommandNames = new List<string>();
            using (CustomizeUISelectCommandWindow selectWindow = new CustomizeUISelectCommandWindow()) {
                selectWindow.Owner = this;
                _ = selectWindow.ShowDialog();
                if (selectWindow.SelectedCommands != null) {
                    foreach (UiCommand selectedCommand in selectWindow.SelectedCommands.Where(static command => command is not null && !string.IsNullOrWhiteSpace(command.Name))) {
                        selectedCommandNames.Add(selectedCommand.Name);
                    }
                }
            }
            return selectedCommandNames;
        }

        /// <summary>
        /// Rebuilds the quick access list from workingCopy.QuickAccessCommands so the list order
        /// matches the model list. The optional name is handed to SelectItemByTag so the same
        /// command can be selected again after the rebuild. Button states are recomputed last
        /// because clearing the items changes SelectedIndex.
        /// </summary>
        private void RefreshQuickAccessCommands(string selectedCommandName = null) {
            refreshing = true;
            try {
                QuickAccessCommands.Items.Clear();
                foreach (string commandName in workingCopy.QuickAccessCommands) {
                    _ = QuickAccessCommands.Items.Add(CreateCommandItem(commandName));
                }
                _ = SelectItemByTag(QuickAccessCommands, selectedCommandName);
                UpdateQuickAccessButtons();
            }
            finally { refreshing = false; }
        }

        private void QuickAccessCommands_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            UpdateQuickAccessButtons();
        }

        /// <summary>
        /// Remove needs any selection. Up needs an index above 0. Down needs a selected item other
        /// than the last one. Example with 3 items and index 2 selected: Remove and Up are enabled,
        /// and Down is disabled because 2 is not below 3 - 1.
        /// </summary>
        private void UpdateQuickAccessButtons() {
            int selectedIndex = QuickAccessCommands.SelectedIndex;
            RemoveQuickAccessButton.IsEnabled = selectedIndex >= 0;
            MoveQuickAccessUpButton.IsEnabled = selectedIndex > 0;
            MoveQuickAccessDownButton.IsEnabled = selectedIndex >= 0 && selectedIndex < QuickAccessCommands.Items.Count - 1;
        }

        /// <summary>
        /// Appends each picked command that is not already in the list, so the quick access list
        /// holds no duplicate names. The last entry of the list is then selected, which is the
        /// newest addition when anything was added. When the list stays empty, null is passed so
        /// nothing is selected.
        /// </summary>
        private void AddQuickAccess_Click(object sender, RoutedEventArgs e) {
            foreach (string commandName in SelectCommands()) {
                if (!workingCopy.QuickAccessCommands.Contains(commandName)) {
                    workingCopy.QuickAccessCommands.Add(commandName);
                }
            }
            RefreshQuickAccessCommands(workingCopy.QuickAccessCommands.Count == 0 ? null : workingCopy.QuickAccessCommands[^1]);
        }

        /// <summary>
        /// The command name comes from the selected item's Tag, so no selection or a non-string tag
        /// leaves the model unchanged. The list is rebuilt with no selection afterwards.
        /// </summary>
        private void RemoveQuickAccess_Click(object sender, RoutedEventArgs e) {
            if (QuickAccessCommands.SelectedItem is not ListBoxItem { Tag: string commandName }) {
                return;
            }

            _ = workingCopy.QuickAccessCommands.Remove(commandName);
            RefreshQuickAccessCommands();
        }

        private void MoveQuickAccessUp_Click(object sender, RoutedEventArgs e) {
            MoveQuickAccessCommand(-1);
        }

        private void MoveQuickAccessDown_Click(object sender, RoutedEventArgs e) {
            MoveQuickAccessCommand(1);
        }

        /// <summary>
        /// Moves the selected name by one position, with -1 for up and +1 for down. Example with
        /// [A, B, C] and C selected: moving up gives a destination of 1, removing C leaves [A, B],
        /// and inserting at 1 gives [A, C, B]. Moves past either end return without a change.
        /// Selection is restored by name, which works because the add path keeps names unique.
        /// </summary>
        private void MoveQuickAccessCommand(int direction) {
            int selectedIndex = QuickAccessCommands.SelectedIndex;
            int destinationIndex = selectedIndex + direction;
            if (selectedIndex < 0 || destinationIndex < 0 || destinationIndex >= workingCopy.QuickAccessCommands.Count) {
                return;
            }

            string commandName = workingCopy.QuickAccessCommands[selectedIndex];
            workingCopy.QuickAccessCommands.RemoveAt(selectedIndex);
            workingCopy.QuickAccessCommands.Insert(destinationIndex, commandName);
            RefreshQuickAccessCommands(commandName);
        }
        #endregion
        #region toolbars
        /// <summary>
        /// Lists each persistent toolbar by title and keeps the definition object itself in Tag.
        /// The item to select is matched on the definition's Id rather than on its title, so
        /// renaming a toolbar keeps it selected. RefreshToolbarEditor resets refreshing to false in
        /// its own finally block, so any step added after it here would run with the flag already
        /// cleared.
        /// </summary>
        private void RefreshToolbarList(string selectedToolbarId = null) {
            refreshing = true;
            try {
                ToolbarList.Items.Clear();
                foreach (CustomToolBarDefinition definition in workingCopy.PersistentToolBars) {
                    _ = ToolbarList.Items.Add(new ListBoxItem { Content = definition.Title, Tag = definition });
                }
                _ = SelectItemByTag(ToolbarList, selectedToolbarId, static item => (item.Tag as CustomToolBarDefinition)?.Id);
                RefreshToolbarEditor();
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// Derived from the list selection each time it is read, so it becomes null as soon as the
        /// list is cleared or nothing is selected.
        /// </summary>
        private CustomToolBarDefinition SelectedToolbar {
            get => (ToolbarList.SelectedItem as ListBoxItem)?.Tag as CustomToolBarDefinition;
        }

        /// <summary>
        /// A rebuild of the list already refreshes the editor, so the change events it raises are
        /// ignored here.
        /// </summary>
        private void ToolbarList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!refreshing) {
                RefreshToolbarEditor();
            }
        }

        /// <summary>
        /// Loads the selected toolbar into the editor fields and enables them only when a toolbar
        /// is selected. With no selection, the fields show an empty title, an unchecked box and the
        /// Top placement. The refreshing flag stops the title, placement and visibility handlers
        /// from writing these values back into a definition.
        /// </summary>
        private void RefreshToolbarEditor() {
            refreshing = true;
            try {
                CustomToolBarDefinition definition = SelectedToolbar;
                bool hasDefinition = definition is not null;
                ToolbarTitle.IsEnabled = hasDefinition;
                ToolbarPlacement.IsEnabled = hasDefinition;
                ToolbarVisible.IsEnabled = hasDefinition;
                AddToolbarCommandsButton.IsEnabled = hasDefinition;
                DuplicateToolbarButton.IsEnabled = hasDefinition;
                DeleteToolbarButton.IsEnabled = hasDefinition;
                ToolbarTitle.Text = definition?.Title ?? string.Empty;
                ToolbarVisible.IsChecked = definition?.IsVisible ?? false;
                SelectToolbarPlacement(definition?.Placement ?? Dock.Top);
                ToolbarCommands.Items.Clear();
                if (definition is not null) {
                    foreach (string commandName in definition.CommandNames) {
                        _ = ToolbarCommands.Items.Add(CreateCommandItem(commandName));
                    }
                }
                UpdateToolbarCommandButtons();
            }
            finally { refreshing = false; }
        }

        private void ToolbarCommands_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            UpdateToolbarCommandButtons();
        }

        /// <summary>
        /// Uses the same index rules as the quick access buttons, and additionally requires a
        /// selected toolbar. A stale command selection therefore cannot enable the buttons while
        /// the editor is empty.
        /// </summary>
        private void UpdateToolbarCommandButtons() {
            bool hasSelection = ToolbarCommands.SelectedIndex >= 0 && SelectedToolbar is not null;
            RemoveToolbarCommandButton.IsEnabled = hasSelection;
            MoveToolbarCommandUpButton.IsEnabled = hasSelection && ToolbarCommands.SelectedIndex > 0;
            MoveToolbarCommandDownButton.IsEnabled = hasSelection && ToolbarCommands.SelectedIndex < ToolbarCommands.Items.Count - 1;
        }

        /// <summary>
        /// Adds a toolbar with a generated unique title and selects it by Id. The title box then
        /// gets focus with its text selected, so typing replaces the default name at once.
        /// </summary>
        private void NewToolbar_Click(object sender, RoutedEventArgs e) {
            CustomToolBarDefinition definition = new CustomToolBarDefinition { Title = CreateToolbarTitle() };
            workingCopy.PersistentToolBars.Add(definition);
            RefreshToolbarList(definition.Id);
            _ = ToolbarTitle.Focus();
            ToolbarTitle.SelectAll();
        }

        /// <summary>
        /// Starts numbering at the current count + 1 and counts upward until no title matches,
        /// ignoring case. Example: with "Toolbar 1" and "Toolbar 3", the first candidate is
        /// "Toolbar 3", which is taken, so the result is "Toolbar 4".
        /// </summary>
        private string CreateToolbarTitle() {
            int index = workingCopy.PersistentToolBars.Count + 1;
            string title;
            do {
                title = $"Toolbar {index++}";
            } while (workingCopy.PersistentToolBars.Any(item => string.Equals(item.Title, title, StringComparison.OrdinalIgnoreCase)));
            return title;
        }

        /// <summary>
        /// The copy gets a fresh 32-character hex Id from the "N" Guid format. Selection and ribbon
        /// lookups match on Id, so the copy needs its own to be told apart from its source.
        /// </summary>
        private void DuplicateToolbar_Click(object sender, RoutedEventArgs e) {
            CustomToolBarDefinition source = SelectedToolbar;
            if (source is null) {
                return;
            }

            CustomToolBarDefinition copy = new CustomToolBarDefinition(source) {
                Id = Guid.NewGuid().ToString("N"),
                Title = source.Title + " Copy"
            };
            workingCopy.PersistentToolBars.Add(copy);
            RefreshToolbarList(copy.Id);
        }

        /// <summary>
        /// Removes the selected definition by reference and then rebuilds the list with no
        /// selection, which also disables the editor.
        /// </summary>
        private void DeleteToolbar_Click(object sender, RoutedEventArgs e) {
            CustomToolBarDefinition definition = SelectedToolbar;
            if (definition is null) {
                return;
            }

            _ = workingCopy.PersistentToolBars.Remove(definition);
            RefreshToolbarList(null);
        }

        /// <summary>
        /// Commits the title only when focus leaves the box. A blank entry restores the stored
        /// title instead of saving it. A valid entry is trimmed and saved, and the list is rebuilt
        /// so the new title shows. The Id is read before that rebuild, which keeps the same toolbar
        /// selected.
        /// </summary>
        private void ToolbarTitle_LostFocus(object sender, RoutedEventArgs e) {
            if (refreshing || SelectedToolbar is null) {
                return;
            }

            string title = ToolbarTitle.Text.Trim();
            if (string.IsNullOrWhiteSpace(title)) {
                ToolbarTitle.Text = SelectedToolbar.Title;
            }
            else {
                SelectedToolbar.Title = title;
                RefreshToolbarList(SelectedToolbar.Id);
            }
        }

        /// <summary>
        /// Placement is read from the Tag of the selected combo item, so items without a Dock tag
        /// are ignored.
        /// </summary>
        private void ToolbarPlacement_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!refreshing && SelectedToolbar is not null && ToolbarPlacement.SelectedItem is ComboBoxItem { Tag: Dock placement }) {
                SelectedToolbar.Placement = placement;
            }
        }

        /// <summary>
        /// An indeterminate checkbox state counts as hidden, because only a value of exactly true
        /// sets IsVisible.
        /// </summary>
        private void ToolbarVisible_Changed(object sender, RoutedEventArgs e) {
            if (!refreshing && SelectedToolbar is not null) {
                SelectedToolbar.IsVisible = ToolbarVisible.IsChecked == true;
            }
        }

        /// <summary>
        /// Selects the combo item whose Tag equals the given Dock value. When no item matches, the
        /// first item is selected instead, so the combo never stays blank while a toolbar is
        /// loaded.
        /// </summary>
        private void SelectToolbarPlacement(Dock placement) {
            foreach (ComboBoxItem item in ToolbarPlacement.Items.Cast<ComboBoxItem>()) {
                if (item.Tag is Dock itemPlacement && itemPlacement == placement) {
                    ToolbarPlacement.SelectedItem = item;
                    return;
                }
            }
            ToolbarPlacement.SelectedIndex = 0;
        }

        /// <summary>
        /// Unlike the quick access list, a toolbar accepts every picked name, including duplicates,
        /// each appended at the end.
        /// </summary>
        private void AddToolbarCommands_Click(object sender, RoutedEventArgs e) {
            CustomToolBarDefinition definition = SelectedToolbar;
            if (definition is null) {
                return;
            }

            foreach (string commandName in SelectCommands()) {
                definition.CommandNames.Add(commandName);
            }
            RefreshToolbarEditor();
        }

        private void RemoveToolbarCommand_Click(object sender, RoutedEventArgs e) {
            CustomToolBarDefinition definition = SelectedToolbar;
            int selectedIndex = ToolbarCommands.SelectedIndex;
            if (definition is null || selectedIndex < 0) {
                return;
            }

            definition.CommandNames.RemoveAt(selectedIndex);
            RefreshToolbarEditor();
        }

        private void MoveToolbarCommandUp_Click(object sender, RoutedEventArgs e) {
            MoveToolbarCommand(-1);
        }

        private void MoveToolbarCommandDown_Click(object sender, RoutedEventArgs e) {
            MoveToolbarCommand(1);
        }

        /// <summary>
        /// Toolbar command lists can hold duplicate names, so after the rebuild the selection is
        /// restored by position rather than by name. Setting SelectedIndex after
        /// RefreshToolbarEditor raises the selection handler, which re-enables the move buttons for
        /// the new position.
        /// </summary>
        private void MoveToolbarCommand(int direction) {
            CustomToolBarDefinition definition = SelectedToolbar;
            int sourceIndex = ToolbarCommands.SelectedIndex;
            int destinationIndex = sourceIndex + direction;
            if (definition is null || sourceIndex < 0 || destinationIndex < 0 || destinationIndex >= definition.CommandNames.Count) {
                return;
            }

            string commandName = definition.CommandNames[sourceIndex];
            definition.CommandNames.RemoveAt(sourceIndex);
            definition.CommandNames.Insert(destinationIndex, commandName);
            RefreshToolbarEditor();
            ToolbarCommands.SelectedIndex = destinationIndex;
        }
        #endregion
        #region ribbon editor
        /// <summary>
        /// Each combo entry carries its RibbonItemDisplayMode in Tag, so the selected mode can be
        /// read back without parsing the label.
        /// </summary>
        private void PopulateRibbonDisplayModeSelector() {
            RibbonDisplayModeSelector.Items.Clear();
            AddRibbonDisplayMode(RibbonItemDisplayMode.LargeWithText, "Large with text");
            AddRibbonDisplayMode(RibbonItemDisplayMode.LargeWithoutText, "Large without text");
            AddRibbonDisplayMode(RibbonItemDisplayMode.MediumWithText, "Medium (three rows) with text");
            AddRibbonDisplayMode(RibbonItemDisplayMode.SmallWithoutText, "Small (three rows) without text");
        }

        private void AddRibbonDisplayMode(RibbonItemDisplayMode displayMode, string label) {
            _ = RibbonDisplayModeSelector.Items.Add(new ComboBoxItem { Content = label, Tag = displayMode });
        }

        /// <summary>
        /// Rebuilds the tree in the order tab, group, row, item, and then the rows of each
        /// drop-down item. Every node's Tag is a RibbonEditorNode that points back into the model,
        /// so edits and drops change the layout objects themselves. Null tabs and groups are
        /// skipped. Only item nodes can be selected again, matched by their Id, because tabs,
        /// groups and rows are looked up by reference rather than by id.
        /// </summary>
        private void RefreshRibbonLayout(string selectedItemId = null) {
            refreshing = true;
            try {
                RibbonLayoutTree.Items.Clear();
                RibbonLayoutDefinition layout = workingCopy.RibbonLayout;
                if (layout?.Tabs is not null) {
                    foreach (RibbonTabDefinition tab in layout.Tabs.Where(static tab => tab is not null)) {
                        TreeViewItem tabItem = CreateRibbonTreeItem(tab.Label, new RibbonEditorNode {
                            Kind = RibbonEditorNodeKind.Tab,
                            Tab = tab
                        });

                        if (tab.Groups is not null) {
                            foreach (RibbonGroupDefinition group in tab.Groups.Where(static group => group is not null)) {
                                TreeViewItem groupItem = CreateRibbonTreeItem(group.Label, new RibbonEditorNode {
                                    Kind = RibbonEditorNodeKind.Group,
                                    Group = group,
                                    Rows = group.Rows
                                });
                                _ = tabItem.Items.Add(groupItem);
                                AddRibbonRows(groupItem, group.Rows);
                            }
                        }

                        _ = RibbonLayoutTree.Items.Add(tabItem);
                    }
                }

                if (selectedItemId is not null) {
                    TreeViewItem selectedTreeItem = FindRibbonItemTreeNode(RibbonLayoutTree.Items, selectedItemId);
                    if (selectedTreeItem is not null) {
                        selectedTreeItem.IsSelected = true;
                        selectedTreeItem.BringIntoView();
                    }
                }

                UpdateRibbonEditorControls();
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// Row labels use the position in the list, counted from 1, so a skipped null row leaves a
        /// gap in the numbering. Each node records the list that contains it in Rows. Popup items
        /// recurse into their PopupRows, so drop-downs may nest to any depth.
        /// </summary>
        private void AddRibbonRows(TreeViewItem parent, List<RibbonControlRowDefinition> rows) {
            if (rows is null) {
                return;
            }

            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++) {
                RibbonControlRowDefinition row = rows[rowIndex];
                if (row is null) {
                    continue;
                }

                TreeViewItem rowItem = CreateRibbonTreeItem($"Row {rowIndex + 1}", new RibbonEditorNode {
                    Kind = RibbonEditorNodeKind.Row,
                    Row = row,
                    Rows = rows
                });
                _ = parent.Items.Add(rowItem);

                foreach (RibbonItemDefinition item in row.Items ?? new List<RibbonItemDefinition>()) {
                    if (item is null) {
                        continue;
                    }

                    RibbonEditorNode itemNode = new RibbonEditorNode {
                        Kind = RibbonEditorNodeKind.Item,
                        Item = item,
                        Row = row,
                        Rows = rows
                    };
                    TreeViewItem itemTreeNode = CreateRibbonTreeItem(
                        item.Kind == RibbonItemKind.Popup ? $"Drop-down: {item.Label}" : DescribeRibbonCommand(item),
                        itemNode);
                    _ = rowItem.Items.Add(itemTreeNode);

                    if (item.Kind == RibbonItemKind.Popup) {
                        AddRibbonRows(itemTreeNode, item.PopupRows);
                    }
                }
            }
        }

        private static TreeViewItem CreateRibbonTreeItem(string label, RibbonEditorNode node) {
            return new TreeViewItem {
                Header = CreateRibbonTreeHeader(label, node.Item),
                IsExpanded = true,
                Tag = node
            };
        }

        /// <summary>
        /// Only command items whose command resolves and has a small image get an icon header of
        /// 16×16 with a 6-pixel gap. Every other node uses the plain label string as its header.
        /// </summary>
        private static object CreateRibbonTreeHeader(string label, RibbonItemDefinition item) {
            if (item?.Kind != RibbonItemKind.Command ||
                GlobalCore.UICallback.GetCommandByName(item.CommandName) is not UiCommand command ||
                command.ImageSourceSmall is null) {
                return label;
            }

            return new StackPanel {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Children = {
                    new Image {
                        Source = command.ImageSourceSmall,
                        Width = 16,
                        Height = 16,
                        Margin = new Avalonia.Thickness(0, 0, 6, 0)
                    },
                    new TextBlock {
                        Text = label,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    }
                }
            };
        }

        /// <summary>
        /// A command name that does not resolve still shows, using its stored label with a marker
        /// appended, so the stale entry can be seen and moved.
        /// </summary>
        private static string DescribeRibbonCommand(RibbonItemDefinition item) {
            return GlobalCore.UICallback.GetCommandByName(item.CommandName) is UiCommand command
                ? command.Label
                : item.Label + " (unavailable)";
        }

        /// <summary>
        /// Searches depth-first and returns the first tree node whose item Id matches. Tab, group
        /// and row nodes have no Item, so they are never matched themselves, but their children are
        /// still searched.
        /// </summary>
        private static TreeViewItem FindRibbonItemTreeNode(ItemCollection items, string itemId) {
            foreach (object item in items) {
                if (item is not TreeViewItem tree) {
                    continue;
                }

                if (tree.Tag is RibbonEditorNode node && node.Item?.Id == itemId) {
                    return tree;
                }

                TreeViewItem match = FindRibbonItemTreeNode(tree.Items, itemId);
                if (match is not null) {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Records the press event, its position and the tree item under the pointer. The move
        /// handler needs the original press event to start the drag.
        /// </summary>
        private void RibbonLayoutTree_PreviewMouseLeftButtonDown(object sender, Avalonia.Input.PointerEventArgs e) {
            ribbonDragPress = e as Avalonia.Input.PointerPressedEventArgs;
            dragStartPoint = e.GetPosition(RibbonLayoutTree);
            dragStartItem = FindRibbonTreeItem(e.Source as Avalonia.AvaloniaObject);
        }

        /// <summary>
        /// A move with the left button released clears the stored press, so a stale press cannot
        /// start a later drag. Only item nodes can be dragged. The drag starts once the pointer has
        /// moved at least 8 pixels along either axis, so a plain click does not start one. Only the
        /// item Id is carried, and the drop finds the item again by that Id.
        /// </summary>
        private async void RibbonLayoutTree_PreviewMouseMove(object sender, Avalonia.Input.PointerEventArgs e) {
            if (e.GetCurrentPoint(RibbonLayoutTree) is not { Properties: { IsLeftButtonPressed: true } }) {
                ribbonDragPress = null;
                return;
            }

            if (ribbonDragPress is null || dragStartItem?.Tag is not RibbonEditorNode { Item: RibbonItemDefinition item }) {
                return;
            }

            Point currentPoint = e.GetPosition(RibbonLayoutTree);
            if (Math.Abs(currentPoint.X - dragStartPoint.X) < 8 && Math.Abs(currentPoint.Y - dragStartPoint.Y) < 8) {
                return;
            }

            DataTransfer dataTransfer = new DataTransfer();
            dataTransfer.Add(DataTransferItem.Create(RibbonItemDragFormat, item.Id));
            _ = await DragDrop.DoDragDropAsync(ribbonDragPress, dataTransfer, Avalonia.Input.DragDropEffects.Move);
        }

        /// <summary>
        /// Only tests whether the drop would be accepted. Passing false for createRow means
        /// hovering over a group or drop-down with no rows does not add one. When there are no
        /// rows, TryGetLastRibbonRow reports success with no row, so the Move effect is still
        /// shown.
        /// </summary>
        private void RibbonLayoutTree_DragOver(object sender, Avalonia.Input.DragEventArgs e) {
            string itemId = e.DataTransfer.TryGetValue(RibbonItemDragFormat);
            TreeViewItem targetItem = FindRibbonTreeItem(e.Source as Avalonia.AvaloniaObject);
            bool canDrop = itemId is not null &&
                targetItem?.Tag is RibbonEditorNode target &&
                TryGetRibbonDropDestination(target, targetItem, e.GetPosition(targetItem), false, out _, out _);

            e.DragEffects = canDrop
                ? Avalonia.Input.DragDropEffects.Move
                : Avalonia.Input.DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Rejects drops without a payload, without a target node, with an item that is no longer
        /// in the layout, or with no valid destination. It also rejects a drop that would place a
        /// drop-down inside its own rows.
        /// </summary>
        private void RibbonLayoutTree_Drop(object sender, Avalonia.Input.DragEventArgs e) {
            string itemId = e.DataTransfer.TryGetValue(RibbonItemDragFormat);
            TreeViewItem targetItem = FindRibbonTreeItem(e.Source as Avalonia.AvaloniaObject);

            if (itemId is null ||
                targetItem?.Tag is not RibbonEditorNode target ||
                !TryFindRibbonItem(itemId, out RibbonControlRowDefinition sourceRow, out RibbonItemDefinition item) ||
                !TryGetRibbonDropDestination(target, targetItem, e.GetPosition(targetItem), true, out RibbonControlRowDefinition destinationRow, out int destinationIndex) ||
                IsRibbonRowInsideItem(item, destinationRow)) {
                e.DragEffects = Avalonia.Input.DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Removing the item first shifts the later indexes in the same row down by one.
            // Example: for [A, B, C], dragging A below C gives a destination of 3. After removal
            // the row is [B, C], the index becomes 2, and A is appended. The clamp keeps the index
            // within 0 and Count.
            int sourceIndex = sourceRow.Items.IndexOf(item);
            sourceRow.Items.RemoveAt(sourceIndex);
            if (ReferenceEquals(sourceRow, destinationRow) && sourceIndex < destinationIndex) {
                destinationIndex--;
            }
            destinationIndex = Math.Max(0, Math.Min(destinationIndex, destinationRow.Items.Count));
            destinationRow.Items.Insert(destinationIndex, item);

            RefreshRibbonLayout(item.Id);
            e.DragEffects = Avalonia.Input.DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// Checks recursively whether the given row belongs to the popup's rows or to any nested
        /// drop-down below them. Inserting a popup into such a row would make the popup contain
        /// itself.
        /// </summary>
        private static bool IsRibbonRowInsideItem(RibbonItemDefinition item, RibbonControlRowDefinition row) {
            if (item?.Kind != RibbonItemKind.Popup) {
                return false;
            }

            foreach (RibbonControlRowDefinition popupRow in item.PopupRows ?? new List<RibbonControlRowDefinition>()) {
                if (ReferenceEquals(popupRow, row)) {
                    return true;
                }

                foreach (RibbonItemDefinition child in popupRow?.Items ?? new List<RibbonItemDefinition>()) {
                    if (IsRibbonRowInsideItem(child, row)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks every tab and group of the working layout. It returns the matching item together
        /// with the row that currently contains it, which the drop handler needs in order to remove
        /// the item.
        /// </summary>
        private bool TryFindRibbonItem(string itemId, out RibbonControlRowDefinition itemRow, out RibbonItemDefinition itemDefinition) {
            itemRow = null;
            itemDefinition = null;
            foreach (RibbonTabDefinition tab in workingCopy.RibbonLayout?.Tabs ?? new List<RibbonTabDefinition>()) {
                foreach (RibbonGroupDefinition group in tab?.Groups ?? new List<RibbonGroupDefinition>()) {
                    if (TryFindRibbonItem(group?.Rows, itemId, out itemRow, out itemDefinition)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks each item against the Id before descending into its popup rows. A nested item is
        /// found together with the popup row that directly contains it.
        /// </summary>
        private static bool TryFindRibbonItem(List<RibbonControlRowDefinition> rows, string itemId,
            out RibbonControlRowDefinition itemRow, out RibbonItemDefinition itemDefinition) {
            itemRow = null;
            itemDefinition = null;
            foreach (RibbonControlRowDefinition row in rows ?? new List<RibbonControlRowDefinition>()) {
                foreach (RibbonItemDefinition item in row?.Items ?? new List<RibbonItemDefinition>()) {
                    if (item?.Id == itemId) {
                        itemRow = row;
                        itemDefinition = item;
                        return true;
                    }

                    if (item?.Kind == RibbonItemKind.Popup &&
                        TryFindRibbonItem(item.PopupRows, itemId, out itemRow, out itemDefinition)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An item target inserts before or after that item, depending on which half of the tree
        /// item's height the pointer is in. Example: with a Bounds.Height of 24 and a Y of 15, 15
        /// &gt; 12, so the item is inserted at targetIndex + 1. Drop-down targets append into their
        /// last row. Row targets append at the end of the row. Group targets append into the
        /// group's last row. Tab targets return false.
        /// </summary>
        private static bool TryGetRibbonDropDestination(RibbonEditorNode target, TreeViewItem targetTreeItem, Point targetPoint, bool createRow,
            out RibbonControlRowDefinition destinationRow, out int destinationIndex) {
            destinationRow = null;
            destinationIndex = 0;

            if (target.Kind == RibbonEditorNodeKind.Item) {
                if (target.Item?.Kind == RibbonItemKind.Popup) {
                    return TryGetLastRibbonRow(target.Item.PopupRows, createRow, out destinationRow, out destinationIndex);
                }

                destinationRow = target.Row;
                if (destinationRow is null) {
                    return false;
                }

                int targetIndex = destinationRow.Items.IndexOf(target.Item);
                destinationIndex = targetPoint.Y > targetTreeItem.Bounds.Height / 2 ? targetIndex + 1 : targetIndex;
                return targetIndex >= 0;
            }

            if (target.Kind == RibbonEditorNodeKind.Row) {
                destinationRow = target.Row;
                if (destinationRow is not null) {
                    // A row with a null Items list gets an empty one, so the append index is 0 and
                    // the later Insert does not fail.
                    destinationRow.Items ??= new List<RibbonItemDefinition>();
                }
                destinationIndex = destinationRow?.Items?.Count ?? 0;
                return destinationRow is not null;
            }

            return target.Kind == RibbonEditorNodeKind.Group &&
                TryGetLastRibbonRow(target.Group?.Rows, createRow, out destinationRow, out destinationIndex);
        }

        /// <summary>
        /// A null list is rejected. An empty list gets a new row only when createRow is true. With
        /// createRow false, an empty list returns true with a null row, which signals that a drop
        /// is possible without changing the model. Otherwise the destination is the end of the last
        /// row.
        /// </summary>
        private static bool TryGetLastRibbonRow(List<RibbonControlRowDefinition> rows, bool createRow,
            out RibbonControlRowDefinition destinationRow, out int destinationIndex) {
            destinationRow = null;
            destinationIndex = 0;
            if (rows is null) {
                return false;
            }

            if (rows.Count == 0 && createRow) {
                rows.Add(new RibbonControlRowDefinition());
            }

            if (rows.Count == 0) {
                return !createRow;
            }

            destinationRow = rows[^1];
            destinationRow.Items ??= new List<RibbonItemDefinition>();
            destinationIndex = destinationRow.Items.Count;
            return true;
        }
        #endregion
    }
}
