/*
 * Edits three kinds of user interface customization in one window: the ribbon layout tree, the
 * toolbar and context-menu rows of each customization context, and that context's keyboard
 * shortcuts. Each editor follows the same flow. Selection-changed handlers call an Update method
 * that enables or disables the edit buttons. Click handlers change the model objects in place and
 * then call a Refresh method that rebuilds the list boxes from the model. The shared refreshing
 * flag is set while lists are rebuilt, so the selection events raised by clearing and refilling
 * are ignored instead of feeding back into the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;





namespace Teltazo.AvaloniaUI
{
    public partial class CustomizeUIWindow : ApplicationWindow
    {


        /// <summary>
        /// Walks up the visual tree from the given object until it reaches a TreeViewItem and
        /// returns that item. It returns null when the start is null or when no ancestor is a
        /// TreeViewItem.
        /// </summary>
        private static TreeViewItem? FindRibbonTreeItem(AvaloniaObject? source)
        {
            // An object that is not a Visual has no visual parent to follow, so source becomes
            // null and the walk ends with a null result.
            while (source is not null && source is not TreeViewItem)
                    source = (source as Visual)?.GetVisualParent();
            return source as TreeViewItem;
        }

        private void RibbonLayoutTree_SelectedItemChanged(object? sender, RoutedPropertyChangedEventArgs<object?> e)
        {
            UpdateRibbonEditorControls();
        }

        /// <summary>
        /// Null when nothing is selected, when the selection is not a TreeViewItem, or when the
        /// item's Tag is not a RibbonEditorNode.
        /// </summary>
        private RibbonEditorNode? SelectedRibbonNode =>
            (RibbonLayoutTree.SelectedItem as TreeViewItem)?.Tag as RibbonEditorNode;

        /// <summary>
        /// Recomputes the ribbon editor's description text, display-mode selector and add/remove
        /// buttons from the selected tree node. Every control depends only on the node's kind and
        /// its item's kind.
        /// </summary>
        private void UpdateRibbonEditorControls()
        {
            var selectedNode = SelectedRibbonNode;
            // Only plain command items have an editable display mode. Drop-down and other item
            // kinds are treated here as if nothing were selected.
            var item = selectedNode?.Item?.Kind == RibbonItemKind.Command ? selectedNode.Item : null;

            RibbonDisplayModeSelector.IsEnabled = item is not null;
            RibbonSelectionDescription.Text = item is null ? "Select a command to change its display." : DescribeRibbonCommand(item);
            // Setting the selector raises its SelectionChanged handler. That handler writes the
            // mode back to the item unless refreshing is set.
            if (item is not null)
                SelectRibbonDisplayMode(item.DisplayMode);
            else
                RibbonDisplayModeSelector.SelectedIndex = -1;
            // New rows can go into a group or into a drop-down item's PopupRows. These are the
            // same two targets that AddRibbonRow_Click chooses from.
            AddRibbonRowButton.IsEnabled = selectedNode?.Kind == RibbonEditorNodeKind.Group ||
                selectedNode?.Item?.Kind == RibbonItemKind.Popup;
            // Only a row whose Items list exists and is empty can be removed. A row with a null
            // Items list compares null to 0, so its button stays disabled.
            RemoveRibbonRowButton.IsEnabled = selectedNode?.Kind == RibbonEditorNodeKind.Row &&
                selectedNode.Row?.Items?.Count == 0;
            // The add button is enabled for groups, rows and items, but TryGetRibbonInsertionRow
            // can still fail for these, for example for a group with no usable row. The click
            // handler then shows a message instead.
            AddRibbonCommandButton.IsEnabled = selectedNode?.Kind == RibbonEditorNodeKind.Group ||
                selectedNode?.Kind == RibbonEditorNodeKind.Row ||
                selectedNode?.Kind == RibbonEditorNodeKind.Item;
            RemoveRibbonItemButton.IsEnabled = selectedNode?.Kind == RibbonEditorNodeKind.Item;
        }

        /// <summary>
        /// Chooses the row that new commands are appended to. A row node uses itself. A drop-down
        /// item uses the last row of its PopupRows. Any other item uses the row that holds it. A
        /// group uses its last row. On failure, row is left null.
        /// </summary>
        private static bool TryGetRibbonInsertionRow(RibbonEditorNode? node, out RibbonControlRowDefinition row)
        {
            row = null;
            if (node is null) return false;

            switch (node.Kind)
            {
                case RibbonEditorNodeKind.Row:
                    row = node.Row;
                    return row is not null;

                case RibbonEditorNodeKind.Item:
                    if (node.Item?.Kind == RibbonItemKind.Popup)
                        return TryGetLastRibbonRow(node.Item.PopupRows, true, out row, out _);
                    row = node.Row;
                    return row is not null;

                case RibbonEditorNodeKind.Group:
                    return TryGetLastRibbonRow(node.Group?.Rows, true, out row, out _);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the command's Label, or the command name itself when the lookup does not yield a
        /// UiCommand or the label is blank. For example, an unknown name "Foo" yields "Foo".
        /// </summary>
        private static string ResolveCommandLabel(string commandName)
        {
            var command = GlobalCore.UICallback.GetCommandByName(commandName) as UiCommand;
            return string.IsNullOrWhiteSpace(command?.Label) ? commandName : command.Label;
        }



        /// <summary>
        /// Asks the user for commands and appends each one as a new command item to the insertion
        /// row chosen from the current tree selection.
        /// </summary>
        private void AddRibbonCommand_Click(object? sender, RoutedEventArgs e)
        {
            if (!TryGetRibbonInsertionRow(SelectedRibbonNode, out var targetRow))
            {
                MessageBox.Show(this,
                    "Select a ribbon group, row, command, or drop-down first to choose where the command should be added.",
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Holds the last item added, so the layout is refreshed once with that item's id. If
            // the user picks no commands, it stays null and nothing is refreshed.
            RibbonItemDefinition insertedCommand = null;
            foreach (var commandName in SelectCommands())
            {
                // Each item gets a unique id made of "custom/" and a Guid in "N" format, which is
                // 32 hex digits without hyphens. New commands always start as LargeWithText.
                var item = new RibbonItemDefinition
                {
                    Id = "custom/" + Guid.NewGuid().ToString("N"),
                    Kind = RibbonItemKind.Command,
                    CommandName = commandName,
                    Label = ResolveCommandLabel(commandName),
                    DisplayMode = RibbonItemDisplayMode.LargeWithText
                };
                // A row may have a null Items list, so the list is created on first insert.
                targetRow.Items ??= new List<RibbonItemDefinition>();
                targetRow.Items.Add(item);
                insertedCommand = item;
            }
            if (insertedCommand is not null)
                RefreshRibbonLayout(insertedCommand.Id);
        }

        /// <summary>
        /// Removes the selected command from the row that holds it and rebuilds the tree. Non-item
        /// selections and rows without an Items list are ignored.
        /// </summary>
        private void RemoveRibbonItem_Click(object? sender, RoutedEventArgs e)
        {
            var selectedNode = SelectedRibbonNode;
            if (selectedNode?.Kind != RibbonEditorNodeKind.Item || selectedNode.Row?.Items is null)
                return;

            selectedNode.Row.Items.Remove(selectedNode.Item);
            RefreshRibbonLayout();
        }

        /// <summary>
        /// Selects the combo box entry whose Tag equals the given mode. If no entry matches, it
        /// clears the selection with index -1 rather than leaving a stale choice shown.
        /// </summary>
        private void SelectRibbonDisplayMode(RibbonItemDisplayMode displayMode)
        {
            foreach (ComboBoxItem item in RibbonDisplayModeSelector.Items)
            {
                if (item.Tag is RibbonItemDisplayMode mode && mode == displayMode)
                {
                    RibbonDisplayModeSelector.SelectedItem = item;
                    return;
                }
            }
            RibbonDisplayModeSelector.SelectedIndex = -1;
        }


        /// <summary>
        /// Writes the chosen display mode to the selected command item and rebuilds the ribbon
        /// layout, passing that item's id.
        /// </summary>
        private void RibbonDisplayModeSelector_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Changes made while refreshing, and changes while a non-command node is selected, are
            // not user edits, so they must not modify the model.
            if (refreshing || SelectedRibbonNode?.Item?.Kind != RibbonItemKind.Command)
                return;

            // Ignores a cleared selection (index -1) and entries whose Tag is not a display mode.
            if (RibbonDisplayModeSelector.SelectedItem is not ComboBoxItem selectedItem ||
                selectedItem.Tag is not RibbonItemDisplayMode displayMode)
                return;

            SelectedRibbonNode.Item.DisplayMode = displayMode;
            RefreshRibbonLayout(SelectedRibbonNode.Item.Id);
        }



        /// <summary>
        /// Appends an empty row to the selected group, or to the selected drop-down's PopupRows.
        /// The group check comes first. Any other selection does nothing.
        /// </summary>
        private void AddRibbonRow_Click(object? sender, RoutedEventArgs e)
        {
            var selectedNode = SelectedRibbonNode;
            List<RibbonControlRowDefinition>? targetRows =
                selectedNode?.Kind == RibbonEditorNodeKind.Group ? selectedNode.Group?.Rows :
                selectedNode?.Item?.Kind == RibbonItemKind.Popup ? selectedNode.Item.PopupRows : null;
            if (targetRows is null)
                return;

            targetRows.Add(new RibbonControlRowDefinition());
            RefreshRibbonLayout();
        }


        /// <summary>
        /// Repeats the button's enabling rule here, so only an existing empty row is ever removed
        /// from the node's Rows list.
        /// </summary>
        private void RemoveRibbonRow_Click(object? sender, RoutedEventArgs e)
        {
            var selectedNode = SelectedRibbonNode;
            if (selectedNode?.Kind != RibbonEditorNodeKind.Row || selectedNode.Row?.Items?.Count != 0)
                return;

            selectedNode.Rows?.Remove(selectedNode.Row);
            RefreshRibbonLayout();
        }




        /// <summary>
        /// Switching context rebuilds both the context-menu panels and the shortcut list for the
        /// newly selected context. The change is skipped while a refresh is already running.
        /// </summary>
        private void ContextSelector_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (refreshing)
                return;
            RefreshContextMenus();
            RefreshShortcuts();
        }

        /// <summary>
        /// Rebuilds the toolbar and context-menu row lists for the selected context. The refreshing
        /// flag stops the row SelectionChanged handlers from running while the lists are cleared
        /// and refilled.
        /// </summary>
        private void RefreshContextMenus()
        {
            var context = SelectedCustomizationContext;
            refreshing = true;
            try
            {
                RefreshRowList(ContextToolbarRows, context.ToolBars);
                RefreshRowList(ContextMenuRows, context.ContextMenus);
                // After the rebuild no row is selected, so the command lists are emptied and the
                // buttons are disabled to match.
                ContextToolbarCommands.Items.Clear();
                ContextMenuCommands.Items.Clear();
                UpdateContextToolbarButtons();
                UpdateContextMenuButtons();
            }
            finally
            {
                // Reset in finally so that an exception during the rebuild does not leave every
                // selection handler disabled.
                refreshing = false;
            }
        }

        /// <summary>
        /// Lists one entry per row. The Tag holds the zero-based index and the label is one-based,
        /// so index 0 holding 3 commands shows "Row 1 (3 commands)".
        /// </summary>
        private static void RefreshRowList(ListBox listBox, IwTArray<IwTArray<string>> rows)
        {
            listBox.Items.Clear();
            for (var i = 0; i < rows.Size; i++)
            {
                listBox.Items.Add(new ListBoxItem
                {
                    Content = $"Row {i + 1} ({rows[i].Size} commands)",
                    Tag = i
                });
            }
        }
        /// <summary>
        /// Returns the row at the list's selected index. It returns null for no selection (-1) or
        /// for an index past the end of rows, such as a stale selection after a row was removed.
        /// </summary>
        private static IwTArray<string> GetSelectedRow(ListBox rowList, IwTArray<IwTArray<string>> rows)
        {
            var selectedIndex = rowList.SelectedIndex;
            return selectedIndex < 0 || selectedIndex >= rows.Size ? null : rows[selectedIndex];
        }

        private void ContextToolbarRows_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!refreshing) RefreshContextToolbarCommands();
        }
        private void ContextMenuRows_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!refreshing) RefreshContextMenuCommands();
        }
        /// <summary>
        /// Fills the toolbar command list from the selected toolbar row, or empties it when no row
        /// is selected, then updates the buttons.
        /// </summary>
        private void RefreshContextToolbarCommands()
        {
            RefreshContextCommandList(ContextToolbarCommands,
                GetSelectedRow(ContextToolbarRows, SelectedCustomizationContext.ToolBars));
            UpdateContextToolbarButtons();
        }
        private void RefreshContextMenuCommands()
        {
            RefreshContextCommandList(ContextMenuCommands,
                GetSelectedRow(ContextMenuRows, SelectedCustomizationContext.ContextMenus));
            UpdateContextMenuButtons();
        }
        /// <summary>
        /// A null row, meaning no selection, leaves the list empty.
        /// </summary>
        private static void RefreshContextCommandList(ListBox listBox, IwTArray<string> commands)
        {
            listBox.Items.Clear();
            if (commands is null) return;
            foreach (var commandName in commands)
                listBox.Items.Add(CreateCommandItem(commandName));
        }
        private void ContextToolbarCommands_SelectionChanged(object? sender, SelectionChangedEventArgs e)
            => UpdateContextToolbarButtons();
        private void ContextMenuCommands_SelectionChanged(object? sender, SelectionChangedEventArgs e)
            => UpdateContextMenuButtons();
        /// <summary>
        /// Up needs a command that is not first. Down needs a selected command that is not last.
        /// With 3 commands and index 2 selected, 2 &lt; 2 is false, so Down is disabled.
        /// </summary>
        private void UpdateContextToolbarButtons()
        {
            var hasRow = ContextToolbarRows.SelectedIndex >= 0;
            var hasCommand = ContextToolbarCommands.SelectedIndex >= 0;
            AddContextToolbarCommandButton.IsEnabled = hasRow;
            RemoveContextToolbarRowButton.IsEnabled = hasRow;
            RemoveContextToolbarCommandButton.IsEnabled = hasCommand;
            MoveContextToolbarCommandUpButton.IsEnabled = ContextToolbarCommands.SelectedIndex > 0;
            MoveContextToolbarCommandDownButton.IsEnabled = hasCommand &&
                ContextToolbarCommands.SelectedIndex < ContextToolbarCommands.Items.Count - 1;
        }
        private void UpdateContextMenuButtons()
        {
            var hasRow = ContextMenuRows.SelectedIndex >= 0;
            var hasCommand = ContextMenuCommands.SelectedIndex >= 0;
            AddContextMenuCommandButton.IsEnabled = hasRow;
            RemoveContextMenuRowButton.IsEnabled = hasRow;
            RemoveContextMenuCommandButton.IsEnabled = hasCommand;
            MoveContextMenuCommandUpButton.IsEnabled = ContextMenuCommands.SelectedIndex > 0;
            MoveContextMenuCommandDownButton.IsEnabled = hasCommand &&
                ContextMenuCommands.SelectedIndex < ContextMenuCommands.Items.Count - 1;
        }

        /// <summary>
        /// Appends an empty toolbar row and selects it. The selection is set after
        /// RefreshContextMenus has cleared refreshing, so the row handler runs and loads the new
        /// row's (empty) command list.
        /// </summary>
        private void AddContextToolbarRow_Click(object? sender, RoutedEventArgs e)
        {
            SelectedCustomizationContext.ToolBars.Add(new IwTArray<string>());
            RefreshContextMenus();
            ContextToolbarRows.SelectedIndex = SelectedCustomizationContext.ToolBars.Size - 1;
        }
        /// <summary>
        /// Removes the selected toolbar row. The rebuild leaves no row selected.
        /// </summary>
        private void RemoveContextToolbarRow_Click(object? sender, RoutedEventArgs e)
        {
            var selectedIndex = ContextToolbarRows.SelectedIndex;
            if (selectedIndex < 0) return;
            SelectedCustomizationContext.ToolBars.RemoveAt(selectedIndex);
            RefreshContextMenus();
        }
        /// <summary>
        /// Appends the chosen commands to the selected toolbar row, then reloads its command list.
        /// The command selection is not kept.
        /// </summary>
        private void AddContextToolbarCommand_Click(object? sender, RoutedEventArgs e)
        {
            AddContextCommands(ContextToolbarRows, SelectedCustomizationContext.ToolBars);
            RefreshContextToolbarCommands();
        }
        private void RemoveContextToolbarCommand_Click(object? sender, RoutedEventArgs e)
        {
            RemoveSelectedContextCommand(ContextToolbarRows, ContextToolbarCommands,
                SelectedCustomizationContext.ToolBars);
            RefreshContextToolbarCommands();
        }
        private void MoveContextToolbarCommandUp_Click(object? sender, RoutedEventArgs e)
            => MoveSelectedContextCommand(ContextToolbarRows, ContextToolbarCommands,
                SelectedCustomizationContext.ToolBars, -1);
        private void MoveContextToolbarCommandDown_Click(object? sender, RoutedEventArgs e)
            => MoveSelectedContextCommand(ContextToolbarRows, ContextToolbarCommands,
                SelectedCustomizationContext.ToolBars, 1);

        private void AddContextMenuRow_Click(object? sender, RoutedEventArgs e)
        {
            SelectedCustomizationContext.ContextMenus.Add(new IwTArray<string>());
            RefreshContextMenus();
            ContextMenuRows.SelectedIndex = SelectedCustomizationContext.ContextMenus.Size - 1;
        }
        private void RemoveContextMenuRow_Click(object? sender, RoutedEventArgs e)
        {
            var selectedIndex = ContextMenuRows.SelectedIndex;
            if (selectedIndex < 0) return;
            SelectedCustomizationContext.ContextMenus.RemoveAt(selectedIndex);
            RefreshContextMenus();
        }
        private void AddContextMenuCommand_Click(object? sender, RoutedEventArgs e)
        {
            AddContextCommands(ContextMenuRows, SelectedCustomizationContext.ContextMenus);
            RefreshContextMenuCommands();
        }
        private void RemoveContextMenuCommand_Click(object? sender, RoutedEventArgs e)
        {
            RemoveSelectedContextCommand(ContextMenuRows, ContextMenuCommands,
                SelectedCustomizationContext.ContextMenus);
            RefreshContextMenuCommands();
        }
        private void MoveContextMenuCommandUp_Click(object? sender, RoutedEventArgs e)
            => MoveSelectedContextCommand(ContextMenuRows, ContextMenuCommands,
                SelectedCustomizationContext.ContextMenus, -1);
        private void MoveContextMenuCommandDown_Click(object? sender, RoutedEventArgs e)
            => MoveSelectedContextCommand(ContextMenuRows, ContextMenuCommands,
                SelectedCustomizationContext.ContextMenus, 1);

        /// <summary>
        /// Appends each chosen command name, in the order returned, to the selected row. Nothing
        /// happens without a selected row, and duplicate names are not filtered.
        /// </summary>
        private void AddContextCommands(ListBox rowList, IwTArray<IwTArray<string>> rows)
        {
            var selectedRow = GetSelectedRow(rowList, rows);
            if (selectedRow is null) return;
            foreach (var commandName in SelectCommands())
                selectedRow.Add(commandName);
        }
        /// <summary>
        /// Removes the selected command from the selected row. It checks the index against the
        /// row's size, so a selection that is out of step with the model is ignored.
        /// </summary>
        private static void RemoveSelectedContextCommand(ListBox rowList, ListBox commandList,
            IwTArray<IwTArray<string>> rows)
        {
            var selectedRow = GetSelectedRow(rowList, rows);
            var selectedIndex = commandList.SelectedIndex;
            if (selectedRow is not null && selectedIndex >= 0 && selectedIndex < selectedRow.Size)
                selectedRow.RemoveAt(selectedIndex);
        }
        /// <summary>
        /// Moves the selected command one place up (direction -1) or down (+1) within its row.
        /// Moves past either end are rejected.
        /// </summary>
        private void MoveSelectedContextCommand(ListBox rowList, ListBox commandList,
            IwTArray<IwTArray<string>> rows, int direction)
        {
            var selectedRow = GetSelectedRow(rowList, rows);
            var selectedIndex = commandList.SelectedIndex;
            var targetIndex = selectedIndex + direction;
            if (selectedRow is null || selectedIndex < 0 || targetIndex < 0 || targetIndex >= selectedRow.Size)
                return;
            // For selected index 2 and direction -1, the target is 1, and ReverseArray receives 1
            // and 3, covering the two adjacent entries.
            selectedRow.ReverseArray(Math.Min(selectedIndex, targetIndex), Math.Max(selectedIndex, targetIndex) + 1);
            // The row list identifies which panel is being edited. The moved command is reselected
            // at its new index, so repeated clicks keep moving the same command.
            if (rowList == ContextToolbarRows)
            {
                RefreshContextToolbarCommands();
                ContextToolbarCommands.SelectedIndex = targetIndex;
            }
            else
            {
                RefreshContextMenuCommands();
                ContextMenuCommands.SelectedIndex = targetIndex;
            }
        }


        /// <summary>
        /// Rebuilds the shortcut list for the selected context. If a shortcut is given, that exact
        /// instance is reselected, which keeps a newly assigned shortcut highlighted.
        /// </summary>
        private void RefreshShortcuts(KeyBoardShortcutCommand selectedShortcut = null)
        {
            refreshing = true;
            try
            {
                ShortcutList.Items.Clear();
                foreach (var shortcut in SelectedCustomizationContext.KeyboardShortCuts)
                {
                    // Each entry shows the shortcut's text and a description of its command. The
                    // Tag keeps the shortcut object so the selection can be mapped back to the
                    // model.
                    ShortcutList.Items.Add(new ListBoxItem { Content = $"{shortcut} — {DescribeCommand(shortcut.CommandName)}", Tag = shortcut });
                }
                if (selectedShortcut is not null)
                {
                    foreach (ListBoxItem item in ShortcutList.Items)
                    {
                        // Matches by reference because SelectedShortcut and the remove and replace
                        // paths all work with the exact instance stored in KeyboardShortCuts.
                        if (ReferenceEquals(item.Tag, selectedShortcut)) { ShortcutList.SelectedItem = item; break; }
                    }
                }
                UpdateShortcutButtons();
            }
            finally
            {
                refreshing = false;
            }
        }
        private KeyBoardShortcutCommand SelectedShortcut =>
            (ShortcutList.SelectedItem as ListBoxItem)?.Tag as KeyBoardShortcutCommand;

        private void ShortcutList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
            => UpdateShortcutButtons();

        /// <summary>
        /// Set and Remove both need a selected shortcut.
        /// </summary>
        private void UpdateShortcutButtons()
        {
            var hasSelection = SelectedShortcut is not null;
            SetShortcutButton.IsEnabled = hasSelection;
            RemoveShortcutButton.IsEnabled = hasSelection;
        }
        /// <summary>
        /// Opens the key-capture dialog once for each chosen command, in turn. Cancelling or a
        /// missing command skips only that command, and each captured key combination is assigned
        /// on its own.
        /// </summary>
        private void AddShortcut_Click(object? sender, RoutedEventArgs e)
        {
            foreach (var commandName in SelectCommands())
            {
                var command = GlobalCore.UICallback.GetCommandByName(commandName) as UiCommand;
                var shortcut = CaptureShortcut(command, null);
                if (shortcut is not null) AssignShortcut(shortcut, null);
            }
        }
        /// <summary>
        /// Captures a new key combination for the selected shortcut's command, with the current one
        /// as the dialog's starting value, and replaces the old shortcut with the result.
        /// </summary>
        private void SetShortcut_Click(object? sender, RoutedEventArgs e)
        {
            var originalShortcut = SelectedShortcut;
            if (originalShortcut is null) return;
            var command = GlobalCore.UICallback.GetCommandByName(originalShortcut.CommandName) as UiCommand;
            var replacementShortcut = CaptureShortcut(command, originalShortcut);
            if (replacementShortcut is not null) AssignShortcut(replacementShortcut, originalShortcut);
        }
        private void RemoveShortcut_Click(object? sender, RoutedEventArgs e)
        {
            var shortcut = SelectedShortcut;
            if (shortcut is null) return;
            RemoveShortcut(shortcut);
            RefreshShortcuts();
        }
        /// <summary>
        /// Shows the modal capture dialog and builds a new shortcut from the pressed key and the
        /// Ctrl, Alt and Shift states, bound to command.Name. It returns null when the command is
        /// missing or the dialog is cancelled.
        /// </summary>
        private KeyBoardShortcutCommand CaptureShortcut(UiCommand command, KeyBoardShortcutCommand initialShortcut)
        {
            if (command is null)
            {
                MessageBox.Show(this, "The selected command is no longer available.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            var dialog = new InputShortcutKey(command, initialShortcut)
            {
                Owner = this
            };
            dialog.ShowDialog();
            if (dialog.Canceled) return null;

            return new KeyBoardShortcutCommand(dialog.KeyPressed, command.Name, dialog.CtrlHeld, dialog.AltHeld, dialog.ShiftHeld);
        }
        /// <summary>
        /// Adds the replacement shortcut to the selected context, removing the original if one is
        /// given. When conflicts are found, the user must confirm before those existing assignments
        /// are removed.
        /// </summary>
        private void AssignShortcut(KeyBoardShortcutCommand replacement, KeyBoardShortcutCommand original)
        {
            var conflicts = FindShortcutConflicts(replacement, original);
            if (conflicts.Count > 0)
            {
                // Lists one line per conflict, in the form "context: command", so the user can see
                // which assignments would be lost.
                var details = string.Join(Environment.NewLine, conflicts.ConvertAll(conflict =>
                    $"{DescribeContext(conflict.Context.Context)}: {DescribeCommand(conflict.Conflict.CommandName)}"));
                var result = MessageBox.Show(this,
                    $"{replacement} is already assigned to:{Environment.NewLine}{details}{Environment.NewLine}{Environment.NewLine}Replace the existing assignment(s)?",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Any answer other than Yes leaves every shortcut unchanged, including the
                // original.
                if (result != MessageBoxResult.Yes) return;
                foreach (var conflict in conflicts)
                    RemoveShortcut(conflict.Context, conflict.Conflict);
            }

            if (original is not null) RemoveShortcut(original);
            SelectedCustomizationContext.KeyboardShortCuts.Add(replacement);
            // Set to null whenever KeyboardShortCuts changes here, so it does not stay out of step
            // with the edited list.
            SelectedCustomizationContext.KeyboardShortCutMap = null;
            RefreshShortcuts(replacement);
        }
    }
}
