/*
 * A floating window that lists the saved selection sets of the object being edited, in two tabs:
 * one for the SubD object and one for a mesh, which is either the edited mesh or the SubD's
 * reference geometry. Each list row is built by CreateRow with a visibility checkbox, an editable
 * name and a type label, and picking a row recalls that set as the current selection. The updating
 * flag is shared by all handlers: it is raised while lists are repopulated or a checkbox is reset,
 * so selection and check handlers ignore changes the code makes itself. Adding copies the current
 * selection under a fresh unique name, and removing finds the set by NodeNumber.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;

namespace Teltazo.AvaloniaUI;

public class UISelectionSetManager : FloatingWindow
{
    private readonly ListBox subdList = new ListBox();
    private readonly ListBox meshList = new ListBox();
    private readonly TabControl tabs = new TabControl();
    private readonly Button removeButton = new Button { Content = "Remove", IsEnabled = false };
    private bool updating;

    /// <summary>
    /// Null unless the object being edited is a VPGASubDObject, which leaves the SubD tab empty.
    /// </summary>
    private AbsGeometricObject SubDObject => Global.CurrentEditingObject as VPGASubDObject;
    /// <summary>
    /// When a SubD is being edited, its ReferenceGeometry fills the mesh tab; the result is null if
    /// neither cast succeeds.
    /// </summary>
    private AbsGeometricObject MeshObject => Global.CurrentEditingObject as VPGAMeshObject
        ?? (Global.CurrentEditingObject as VPGASubDObject)?.ReferenceGeometry as VPGAMeshObject;

    public UISelectionSetManager() : this(
        (int)GlobalCore.UICallback.NewWindowLeft(),
        (int)GlobalCore.UICallback.NewWindowTop()) { }

    public UISelectionSetManager(int left, int top) : base(left, top)
    {
        Title = "Selection sets";
        Width = 360;
        Height = 430;
        MinWidth = 280;
        MinHeight = 240;

        var addButton = new Button { Content = "Add current selection" };
        addButton.Click += (_, _) => AddCurrentSelection();
        removeButton.Click += (_, _) => RemoveSelected();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 8, 0, 0),
            Children = { addButton, removeButton }
        };

        tabs.Items.Add(new TabItem { Header = "SubD", Content = subdList });
        tabs.Items.Add(new TabItem { Header = "Reference mesh", Content = meshList });
        // Switching tabs changes which list SelectedEntry reads, so the Remove button's enabled
        // state must be recomputed.
        tabs.SelectionChanged += (_, _) => UpdateRemoveState();

        foreach (var list in new[] { subdList, meshList })
        {
            // Each row's handlers close over its own entry, so edits and visibility changes act on
            // that set and its owner.
            list.ItemTemplate = new FuncDataTemplate<SelectionEntry>((entry, _) => CreateRow(entry));
            list.SelectionChanged += (_, _) =>
            {
                // The Remove state is refreshed even while updating, but recalling is skipped
                // then, so repopulating a list never replaces the current selection.
                UpdateRemoveState();
                if (updating || list.SelectedItem is not SelectionEntry entry) return;
                Recall(entry);
                Global.GetSelectionCmdMode()?.SnapGizmoPlacementToSelection();
                Global.RepaintAllViews();
            };
        }

        var root = new DockPanel { Margin = new Avalonia.Thickness(10) };
        // The buttons are docked before the tabs are added, so the tabs, as the last child, fill
        // the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(tabs);
        Content = root;

        ApplicationTheme.ApplyToWindow(this);
    }

    public override void InitializeOnShow()
    {
        UpdateSelectionSetList();
        // Opens on the SubD tab when a SubD is being edited, otherwise on the reference mesh tab.
        tabs.SelectedIndex = Global.CurrentEditingObject is VPGASubDObject ? 0 : 1;
    }

    public void UpdateSelectionSetList(bool switchTabToSubd = false, bool switchTabToRefMesh = false)
    {
        // Replacing ItemsSource can change SelectedItem; with updating raised, those changes do
        // not trigger Recall, and finally clears the flag even if Populate throws.
        updating = true;
        try
        {
            Populate(subdList, SubDObject);
            Populate(meshList, MeshObject);
            if (switchTabToSubd) tabs.SelectedIndex = 0;
            else if (switchTabToRefMesh) tabs.SelectedIndex = 1;
        }
        finally
        {
            updating = false;
            UpdateRemoveState();
        }
    }

    /// <summary>
    /// Builds a new list on each call, so the ListBox rebuilds its rows; a null owner gives an
    /// empty list.
    /// </summary>
    private static void Populate(ListBox list, AbsGeometricObject? owner)
    {
        var entries = new List<SelectionEntry>();
        if (owner is not null)
            for (int i = 0; i < owner.AbsExecutive.SelectionSets.Size; i++)
                entries.Add(new SelectionEntry(owner, owner.AbsExecutive.SelectionSets[i]));
        list.ItemsSource = entries;
    }

    private Control CreateRow(SelectionEntry entry)
    {
        // A null entry gets an empty placeholder row.
        if (entry is null) return new TextBlock();

        var visible = new CheckBox
        {
            IsChecked = entry.Selection.IsVisible,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(visible, "Show or hide this selection");
        // If SetVisible refuses the change, the box is set back to the stored IsVisible under
        // updating, so the revert does not run this handler again.
        visible.IsCheckedChanged += (_, _) =>
        {
            if (updating) return;
            bool show = visible.IsChecked == true;
            if (!SetVisible(entry, show))
            {
                updating = true;
                try { visible.IsChecked = entry.Selection.IsVisible; }
                finally { updating = false; }
            }
        };

        var editor = new TextBox { Text = entry.Selection.Name, MinWidth = 140 };
        // Trims the text and does nothing if the name is unchanged; otherwise it renames only when
        // ValidName accepts the name, else restores the old one. For example, "  " trims to empty
        // and is reverted, as is a name already held by another set.
        void commit()
        {
            string name = editor.Text?.Trim();
            if (name == entry.Selection.Name) return;
            if (ValidName(entry.Owner, name, entry.Selection))
                entry.Selection.Name = name;
            else editor.Text = entry.Selection.Name;
        }
        editor.LostFocus += (_, _) => commit();
        // Enter commits the edit and Escape discards it; both mark the key handled.
        editor.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                commit();
                e.Handled = true;
            }
            if (e.Key == Key.Escape)
            {
                editor.Text = entry.Selection.Name;
                e.Handled = true;
            }
        };

        // Any selection that is neither edges nor vertices is labelled as faces.
        string typeName = entry.Selection is PolyEdgeSelection
            ? "Edges" : entry.Selection is PolyVertexSelection
            ? "Vertices" : "Faces";
        var type = new TextBlock
        {
            Text = typeName,
            Width = 48,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11
        };

        // The editor is added last so it fills the space between the checkbox on the left and the
        // type label on the right.
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(visible, Dock.Left);
        DockPanel.SetDock(type, Dock.Right);
        row.Children.Add(visible);
        row.Children.Add(type);
        row.Children.Add(editor);
        return row;
    }

    /// <summary>
    /// Rejects null or whitespace names and any name used by another set of the same owner; except
    /// lets a set keep its own name. The owner must not be null, since its sets are read without a
    /// check.
    /// </summary>
    private static bool ValidName(AbsGeometricObject? owner, string? name, AbstractTopologySelection except = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        for (int i = 0; i < owner.AbsExecutive.SelectionSets.Size; i++)
        {
            var s = owner.AbsExecutive.SelectionSets[i];
            if (!ReferenceEquals(s, except) && s.Name == name) return false;
        }
        return true;
    }

    /// <summary>
    /// Does nothing if there is no current selection or it is empty. The name search starts at the
    /// set count: with three sets named selection_0, selection_1 and selection_3, selection_3 is
    /// taken, so the copy becomes selection_4.
    /// </summary>
    private void AddCurrentSelection()
    {
        var owner = Global.CurrentEditingObject;
        var current = owner?.AbsExecutive.CurrentSelection;
        if (current is null || current.GetSelectionCount() == 0) return;
        var copy = current.Copy();
        int base_ = owner!.AbsExecutive.SelectionSets.Size;
        while (!ValidName(owner, "selection_" + base_, null)) base_++;
        copy.Name = "selection_" + base_;
        owner.AbsExecutive.SelectionSets.Add(copy);
        // Refreshes both lists and switches to the tab that matches the owner's kind.
        UpdateSelectionSetList(owner is VPGASubDObject, owner is VPGAMeshObject);
    }

    /// <summary>
    /// Pairs a set with the object that owns it, so row handlers know which executive to change.
    /// </summary>
    private sealed record SelectionEntry(AbsGeometricObject Owner, AbstractTopologySelection Selection);

    /// <summary>
    /// Reads the selection of the list in the active tab: index 0 is SubD, any other index is the
    /// mesh list.
    /// </summary>
    private SelectionEntry SelectedEntry =>
        (tabs.SelectedIndex == 0 ? subdList : meshList).SelectedItem as SelectionEntry;

    private void UpdateRemoveState() => removeButton.IsEnabled = SelectedEntry is not null;

    /// <summary>
    /// Matches by NodeNumber rather than by reference, removes only the first match, then rebuilds
    /// both lists.
    /// </summary>
    private void RemoveSelected()
    {
        var entry = SelectedEntry;
        if (entry is null) return;
        var sets = entry.Owner.AbsExecutive.SelectionSets;
        for (int i = 0; i < sets.Size; i++)
            if (sets[i].NodeNumber == entry.Selection.NodeNumber)
            {
                sets.RemoveAt(i);
                UpdateSelectionSetList();
                return;
            }
    }

    /// <summary>
    /// Makes the set the current selection by sending a SelectionCmd, then invalidates the owner,
    /// refreshes the sub-object selection window and repaints. It returns true only if the set
    /// holds at least one element.
    /// </summary>
    private static bool Recall(SelectionEntry entry)
    {
        new SelectionCmd(entry.Owner.AbsExecutive, entry.Selection).Send();
        entry.Owner.Invalidate((ValidationTypes)1572831L);
        GlobalCore.UICallback.UpdateSubObjectSelectionWindowStatus();
        Global.RepaintAllViews();
        return entry.Selection.GetSelectionCount() > 0;
    }

    /// <summary>
    /// Returns false when nothing was changed, which makes the caller revert its checkbox. For a
    /// SubD, the set's owner must be the object being edited and the recalled set must not be
    /// empty.
    /// </summary>
    private bool SetVisible(SelectionEntry entry, bool visible)
    {
        if (entry.Owner is VPGASubDObject)
        {
            // SubD hide/show uses the shared face command on the current
            // selection, so recall this set first.
            if (Global.CurrentEditingObject != entry.Owner || !Recall(entry)) return false;
            GlobalCore.UICallback.ExecuteCommand(visible ? "SubDUnHideSelectedFacesCommand" : "SubDHideFacesCommand");
        }
        else if (entry.Owner is VPGAMeshObject mesh)
        {
            // A wait cursor is shown while faces are changed, and finally puts the previous cursor
            // back even if an update throws.
            var oldCursor = Cursor;
            Cursor = new Cursor(StandardCursorType.Wait);
            try
            {
                // Shows or hides the set's faces by id, then forces a full update, invalidates and
                // rebuilds the meshes so the change is drawn.
                if (visible) mesh.ShowFacesUsingIds(entry.Selection.GetSelectedIds());
                else mesh.HideGivenFacesUsingIds(entry.Selection.GetSelectedIds());
                mesh.ForceFullUpdate();
                mesh.Invalidate((ValidationTypes)1310227L);
                mesh.UpdateMeshes();
            }
            finally { Cursor = oldCursor; }
        }
        else return false;

        // IsVisible is stored only after a branch has applied the change.
        entry.Selection.IsVisible = visible;
        Global.RepaintAllViews();
        return true;
    }
}
