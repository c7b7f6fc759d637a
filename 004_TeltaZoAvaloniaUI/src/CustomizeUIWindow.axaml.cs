/*
 * Code-behind for a UI customization window whose edits go to a working copy taken from
 * CustomizeUI and reach CustomizeUI only through Apply or OK. Keyboard shortcut handling checks a
 * candidate against the selected and global contexts and removes entries by reference. Import,
 * factory defaults and commit each replace the working copy and then call RefreshAll so the
 * controls show the new state. Closing the window turns off customize mode.
 */
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.AvaloniaUI;

public partial class CustomizeUIWindow : ApplicationWindow
{
    /// <summary>
    /// Returns every shortcut whose string form equals the candidate's, paired with its context,
    /// and excludes original so re-saving an unchanged shortcut does not match itself.
    /// </summary>
    private List<(CustomizationOfContext Context, KeyBoardShortcutCommand Conflict)>
    FindShortcutConflicts(
        KeyBoardShortcutCommand candidate,
        KeyBoardShortcutCommand original)
    {
        List<(CustomizationOfContext Context, KeyBoardShortcutCommand Conflict)> conflicts = [];
        string candidateShortcut = candidate.ToString()!;
        foreach (var context in workingCopy.Customization.CustomizedContexts)
        {
            // When the selected context is not global, only it and the global context are checked:
            // with X selected, a shortcut in context Y is skipped. When global is selected, every
            // context is checked.
            if (context.Context != SelectedContext &&
                context.Context != CustomizationUIContextType.GlobalContext &&
                SelectedContext != CustomizationUIContextType.GlobalContext)
            {
                continue;
            }

            foreach (var conflict in context.KeyboardShortCuts)
            {
                if (!ReferenceEquals(conflict, original) &&
                    conflict.ToString() == candidateShortcut)
                {
                    conflicts.Add((context, conflict));
                }
            }
        }

        return conflicts;
    }

    private static readonly DataFormat<string>
    RibbonItemDragFormat =
        DataFormat.CreateStringApplicationFormat("PowerSurfacing.RibbonItem");

    private void RemoveShortcut(KeyBoardShortcutCommand shortcut)
    {
        RemoveShortcut(SelectedCustomizationContext, shortcut);
    }

    private static void RemoveShortcut(CustomizationOfContext context,
        KeyBoardShortcutCommand shortcut)
    {
        // Walks backwards so RemoveAt does not shift entries not yet visited, removing every entry
        // that is this exact object.
        for (int i = context.KeyboardShortCuts.Size - 1; i >= 0; i--)
        {
            if (ReferenceEquals(context.KeyboardShortCuts[i], shortcut))
            {
                context.KeyboardShortCuts.RemoveAt(i);
            }
        }

        // Cleared on every call, even when no entry matched.
        context.KeyboardShortCutMap = null;
    }

    private void Import_Click(object? sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Filter =
                "Cyborg3D UI Customization (*.Cyborg3DUI)|*.Cyborg3DUI",
            Multiselect = false
        };
        // ShowDialog returning false or null both count as cancelled.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // workingCopy is replaced only if the import succeeds, so after an exception the
            // previous edits remain.
            workingCopy =
                CustomizeUI.ImportProfile(dialog.FileName);
            RefreshAll();
        }
        catch
        {
            MessageBox.Show(this,
                "The selected customization file could not be loaded.",
                Title!, MessageBoxButton.OK, MessageBoxImage.Error,
                MessageBoxResult.None, 520d);
        }
    }

    private void Export_Click(object? sender, RoutedEventArgs e)
    {
        SaveFileDialog dialog = new()
        {
            Filter =
                "Cyborg3D UI Customization (*.Cyborg3DUI)|*.Cyborg3DUI",
            DefaultExt = ".Cyborg3DUI",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            CustomizeUI.ExportProfile(dialog.FileName, workingCopy);
        }
        catch
        {
            // A failed export leaves workingCopy untouched.
            MessageBox.Show(this,
                "The customization file could not be saved.",
                Title!, MessageBoxButton.OK, MessageBoxImage.Error,
                MessageBoxResult.None, 520d);
        }
    }

    private void FactoryDefaults_Click(object? sender, RoutedEventArgs e)
    {
        // Any answer other than Yes leaves everything as it was.
        if (MessageBox.Show(this,
            "Discard all un-applied changes and restore factory settings now? UI customizations will remain disabled until you load or save a profile.",
            Title!, MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.None, 520d) !=
            MessageBoxResult.Yes)
        {
            return;
        }

        CustomizeUI.RestoreFactoryDefaults();
        // The fresh copy drops all unapplied edits made before the reset.
        workingCopy = CustomizeUI.CreateWorkingCopy();
        RefreshAll();
    }

    private void ResetDockingWindows_Click(object? sender, RoutedEventArgs e)
    {
        // Each window is reset only if it is present and of the expected type. It is docked, then
        // opened, then activated.
        if (GlobalCore.UICallback.ObjectViewerWindow is ObjectViewer objectViewer)
        {
            objectViewer.Dock();
            objectViewer.Open();
            objectViewer.Activate(true);
        }

        if (GlobalCore.UICallback.EditPanelWindow is ToolWindow editPanel)
        {
            editPanel.Dock();
            editPanel.Open();
            editPanel.Activate(true);
        }
    }

    private void Apply_Click(object? sender, RoutedEventArgs e)
    {
        CommitWorkingCopy();
    }

    private void Ok_Click(object? sender, RoutedEventArgs e)
    {
        CommitWorkingCopy();
        Close();
    }

    /// <summary>
    /// Closes without committing, so unapplied edits are lost, while earlier Apply commits stay.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();

    private void CommitWorkingCopy()
    {
        // After committing, a new working copy is taken so later edits start from the committed
        // state.
        CustomizeUI.CommitWorkingCopy(workingCopy);
        workingCopy = CustomizeUI.CreateWorkingCopy();
        RefreshAll();
    }

    private void CustomizeUIWindow_Closing(object? sender,
        System.ComponentModel.CancelEventArgs e)
    {
    }

    private void CustomizeUIWindow_Closed(object? sender, System.EventArgs e)
    {
        // Runs however the window was closed: OK, Cancel or the title bar.
        CustomizeUI.IsCustomizeModeActive = false;
    }

    private static bool SelectItemByTag(ListBox listBox, string tag,
        Func<ListBoxItem, string>? tagSelector = null)
    {
        // A null tag selects nothing. When no item matches, the current selection is left as it
        // was. Returns whether an item was selected.
        if (tag == null) return false;
        // By default the item's Tag is cast to string. Cast throws if the list holds anything
        // other than ListBoxItem.
        tagSelector ??= item => (string)item.Tag!;
        foreach (ListBoxItem item in listBox.Items.Cast<ListBoxItem>())
        {
            // The first matching item wins, and later duplicates are ignored.
            if (tagSelector(item) == tag)
            {
                listBox.SelectedItem = item;
                return true;
            }
        }
        return false;
    }
}
