/*
 * Backs the UI customization dialog. The constructor takes a working copy from CustomizeUI, fills
 * the context and toolbar-placement dropdowns, then redraws every tab from that copy and turns on
 * customize mode. Controls reach the named handlers through small forwarding methods, and the
 * ribbon tree also gets a tunnelling pointer-press handler. The refreshing flag is raised while
 * lists are rebuilt, so the selection events caused by rebuilding do nothing. Loading or saving a
 * profile goes through CustomizeUI and then swaps in a fresh working copy and redraws, so the
 * dialog shows the profile just made active.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System.Runtime.InteropServices;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Code-behind for the tabbed UI customization dialog. Edits in this dialog apply
/// to a working copy of the UI customization.
/// </summary>
public partial class CustomizeUIWindow : ApplicationWindow
{
    /// <summary>
    /// Guards AttachAvaloniaEvents so the tunnelling handler is added to the ribbon tree once, even
    /// if that method is called again.
    /// </summary>
    private bool avaloniaEventsAttached;
    /// <summary>
    /// Customize UI working copy
    /// </summary>
    private CustomizeUI workingCopy; //after some testing I think it is best to create a full replica of the CustomizeUI object, then when OK/Apply is clicked send it to the one in memory
    private bool refreshing; //when we refresh things we don't want to run any code, we are just automatically selecting and deselecting things and displaying the customize ui object
    private PointerPressedEventArgs? ribbonDragPress;
    private Point dragStartPoint;
    private TreeViewItem? dragStartItem;

    #region Layout event handlers

    /// <summary>
    /// Each AvaloniaEventN method forwards its event, with the same sender and arguments, to the
    /// like-named handler.
    /// </summary>
    private void AvaloniaEvent1(object? sender, WindowClosingEventArgs e)
    {
        CustomizeUIWindow_Closing(sender, e);
    }

    private void AvaloniaEvent2(object? sender, RoutedEventArgs e)
    {
        Import_Click(sender, e);
    }

    private void AvaloniaEvent3(object? sender, RoutedEventArgs e)
    {
        Export_Click(sender, e);
    }

    private void AvaloniaEvent4(object? sender, RoutedEventArgs e)
    {
        FactoryDefaults_Click(sender, e);
    }

    private void AvaloniaEvent5(object? sender, RoutedEventArgs e)
    {
        ResetDockingWindows_Click(sender, e);
    }

    private void AvaloniaEvent6(object? sender, RoutedEventArgs e)
    {
        LoadProfile_Click(sender, e);
    }

    private void AvaloniaEvent7(object? sender, RoutedEventArgs e)
    {
        OverwriteProfile_Click(sender, e);
    }

    private void AvaloniaEvent8(object? sender, RoutedEventArgs e)
    {
        DeleteProfile_Click(sender, e);
    }

    private void AvaloniaEvent9(object? sender, RoutedEventArgs e)
    {
        SaveAsProfile_Click(sender, e);
    }

    private void AvaloniaEvent10(object? sender, RoutedEventArgs e)
    {
        AddQuickAccess_Click(sender, e);
    }

    private void AvaloniaEvent11(object? sender, RoutedEventArgs e)
    {
        RemoveQuickAccess_Click(sender, e);
    }

    private void AvaloniaEvent12(object? sender, RoutedEventArgs e)
    {
        MoveQuickAccessUp_Click(sender, e);
    }

    private void AvaloniaEvent13(object? sender, RoutedEventArgs e)
    {
        MoveQuickAccessDown_Click(sender, e);
    }

    private void AvaloniaEvent14(object? sender, RoutedEventArgs e)
    {
        NewToolbar_Click(sender, e);
    }

    private void AvaloniaEvent15(object? sender, RoutedEventArgs e)
    {
        DuplicateToolbar_Click(sender, e);
    }

    private void AvaloniaEvent16(object? sender, RoutedEventArgs e)
    {
        DeleteToolbar_Click(sender, e);
    }

    private void AvaloniaEvent17(object? sender, RoutedEventArgs e)
    {
        // The sender must be a ToggleButton; the cast throws for any other control.
        ToggleButton toggle = (ToggleButton)sender!;
        // Both the checked and the unchecked state reach ToolbarVisible_Changed. An indeterminate
        // (null) IsChecked calls nothing.
        if (toggle.IsChecked == true)
            ToolbarVisible_Changed(sender, e);

        if (toggle.IsChecked == false)
            ToolbarVisible_Changed(sender, e);
    }

    private void AvaloniaEvent18(object? sender, RoutedEventArgs e)
    {
        AddToolbarCommands_Click(sender, e);
    }

    private void AvaloniaEvent19(object? sender, RoutedEventArgs e)
    {
        RemoveToolbarCommand_Click(sender, e);
    }

    private void AvaloniaEvent20(object? sender, RoutedEventArgs e)
    {
        MoveToolbarCommandUp_Click(sender, e);
    }

    private void AvaloniaEvent21(object? sender, RoutedEventArgs e)
    {
        MoveToolbarCommandDown_Click(sender, e);
    }

    private void AvaloniaEvent22(object? sender, SelectionChangedEventArgs e)
    {
        // Turns Avalonia's removed and added item lists into an old/new value pair, taking the
        // first entry of each list or null when a list is empty. Moving from node A to node B
        // gives old A and new B. A first selection gives old null and new B.
        RibbonLayoutTree_SelectedItemChanged(sender, new RoutedPropertyChangedEventArgs<object>(
            e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null,
            e.AddedItems.Count > 0 ? e.AddedItems[0] : null));
    }

    private void AvaloniaEvent23(object? sender, RoutedEventArgs e)
    {
        AddRibbonCommand_Click(sender, e);
    }

    private void AvaloniaEvent24(object? sender, RoutedEventArgs e)
    {
        RemoveRibbonItem_Click(sender, e);
    }

    private void AvaloniaEvent25(object? sender, RoutedEventArgs e)
    {
        AddRibbonRow_Click(sender, e);
    }

    private void AvaloniaEvent26(object? sender, RoutedEventArgs e)
    {
        RemoveRibbonRow_Click(sender, e);
    }

    private void AvaloniaEvent27(object? sender, RoutedEventArgs e)
    {
        AddContextToolbarRow_Click(sender, e);
    }

    private void AvaloniaEvent28(object? sender, RoutedEventArgs e)
    {
        RemoveContextToolbarRow_Click(sender, e);
    }

    private void AvaloniaEvent29(object? sender, RoutedEventArgs e)
    {
        AddContextToolbarCommand_Click(sender, e);
    }

    private void AvaloniaEvent30(object? sender, RoutedEventArgs e)
    {
        RemoveContextToolbarCommand_Click(sender, e);
    }

    private void AvaloniaEvent31(object? sender, RoutedEventArgs e)
    {
        MoveContextToolbarCommandUp_Click(sender, e);
    }

    private void AvaloniaEvent32(object? sender, RoutedEventArgs e)
    {
        MoveContextToolbarCommandDown_Click(sender, e);
    }

    private void AvaloniaEvent33(object? sender, RoutedEventArgs e)
    {
        AddContextMenuRow_Click(sender, e);
    }

    private void AvaloniaEvent34(object? sender, RoutedEventArgs e)
    {
        RemoveContextMenuRow_Click(sender, e);
    }

    private void AvaloniaEvent35(object? sender, RoutedEventArgs e)
    {
        AddContextMenuCommand_Click(sender, e);
    }

    private void AvaloniaEvent36(object? sender, RoutedEventArgs e)
    {
        RemoveContextMenuCommand_Click(sender, e);
    }

    private void AvaloniaEvent37(object? sender, RoutedEventArgs e)
    {
        MoveContextMenuCommandUp_Click(sender, e);
    }

    private void AvaloniaEvent38(object? sender, RoutedEventArgs e)
    {
        MoveContextMenuCommandDown_Click(sender, e);
    }

    private void AvaloniaEvent39(object? sender, RoutedEventArgs e)
    {
        AddShortcut_Click(sender, e);
    }

    private void AvaloniaEvent40(object? sender, RoutedEventArgs e)
    {
        SetShortcut_Click(sender, e);
    }

    private void AvaloniaEvent41(object? sender, RoutedEventArgs e)
    {
        RemoveShortcut_Click(sender, e);
    }

    private void AvaloniaEvent42(object? sender, RoutedEventArgs e)
    {
        Apply_Click(sender, e);
    }

    private void AvaloniaEvent43(object? sender, RoutedEventArgs e)
    {
        Ok_Click(sender, e);
    }

    private void AvaloniaEvent44(object? sender, RoutedEventArgs e)
    {
        Cancel_Click(sender, e);
    }

    #endregion

    private void AttachAvaloniaEvents()
    {
        // A second call returns early, so the pointer handler never fires twice per press.
        if (avaloniaEventsAttached)
            return;

        avaloniaEventsAttached = true;
        // Tunnel routing delivers the press to the tree before its child items get it on the way
        // back up. The final false means presses already marked handled are not delivered.
        RibbonLayoutTree.AddHandler(InputElement.PointerPressedEvent, RibbonLayoutTree_PreviewMouseLeftButtonDown, RoutingStrategies.Tunnel, false);
    }

    public CustomizeUIWindow()
    {
        // Must run first, because every later step touches named controls created here.
        InitializeComponent();
        AttachAvaloniaEvents();
        // The window position comes from the host UI callback, not from the XAML.
        Left = GlobalCore.UICallback.NewWindowLeft();
        Top = GlobalCore.UICallback.NewWindowTop();
        // RefreshAll and SelectedCustomizationContext both read workingCopy, so the copy has to
        // exist before any refresh.
        workingCopy = CustomizeUI.CreateWorkingCopy();
        PopulateContextSelector();
        PopulateToolbarPlacementSelector();
        PopulateRibbonDisplayModeSelector();
        RefreshAll();

        //we are now in customize mode
        CustomizeUI.IsCustomizeModeActive = true;
    }

    #region Context dropdowns

    /// <summary>
    /// Fills the context selector, one entry per <see cref="CustomizationUIContextType"/>,
    /// excluding the legacy/unused Piping context.
    /// </summary>
    private void PopulateContextSelector()
    {
        // Clearing the items and setting SelectedIndex both raise SelectionChanged. The flag makes
        // those events no-ops, and the finally block clears it even if filling throws.
        refreshing = true;
        try
        {
            ContextSelector.Items.Clear();
            foreach (CustomizationUIContextType contextType in Enum.GetValues<CustomizationUIContextType>())
            {
                // Only Unknown is skipped. Every other enum value gets an entry whose Tag holds
                // the enum value, which SelectedContext reads back.
                if (contextType == CustomizationUIContextType.Unknown)
                    continue;

                ContextSelector.Items.Add(new ComboBoxItem { Content = DescribeContext(contextType), Tag = contextType });
            }

            // Starts on the first non-Unknown value in the order Enum.GetValues returns.
            ContextSelector.SelectedIndex = 0;
        }
        finally
        {
            refreshing = false;
        }
    }

    private void PopulateToolbarPlacementSelector()
    {
        // Content shows the Dock name and Tag keeps the Dock value itself, so the selection can be
        // read back without parsing text.
        ToolbarPlacement.Items.Clear();
        foreach (Dock dock in new[] { Dock.Top, Dock.Bottom, Dock.Left, Dock.Right })
            ToolbarPlacement.Items.Add(new ComboBoxItem { Content = dock.ToString(), Tag = dock });
    }

    private static string DescribeContext(CustomizationUIContextType context)
    {
        // Any value without a listed label, including ones added to the enum later, falls back to
        // its enum name.
        return context switch
        {
            CustomizationUIContextType.GlobalContext => "Global",
            CustomizationUIContextType.ObjectSelectionContext => "Object selection",
            CustomizationUIContextType.ObjectIsSelectedOrHoveredContext => "Object selected or hovered",
            CustomizationUIContextType.SubDEditing => "SubD editing",
            CustomizationUIContextType.SubDREEditing => "SubD reverse engineering",
            CustomizationUIContextType.BrepEditing => "Brep editing",
            CustomizationUIContextType.MeshEditing => "Mesh editing",
            CustomizationUIContextType.SketchEditing => "Sketch editing",
            CustomizationUIContextType.SubdOfRefMeshEditing => "SubD of reference mesh",
            CustomizationUIContextType.MeshFaceGroupEditing => "Mesh face-group editing",
            CustomizationUIContextType.LockedMeshEditing => "Locked mesh editing",
            CustomizationUIContextType.SketchWithSectionEditing => "Sketch with section",
            _ => context.ToString()
        };
    }

    private CustomizationUIContextType SelectedContext
    {
        get
        {
            // Falls back to GlobalContext when nothing is selected or the selected item's Tag is
            // not a context type.
            return ContextSelector.SelectedItem is ComboBoxItem item && item.Tag is CustomizationUIContextType context
                ? context
                : CustomizationUIContextType.GlobalContext;
        }
    }

    /// <summary>
    /// Evaluated on every access, so it follows both the current dropdown choice and whatever
    /// workingCopy currently points to after a profile load.
    /// </summary>
    private CustomizationOfContext SelectedCustomizationContext => workingCopy.GetCustomizationForContext(SelectedContext);

    #endregion

    #region Refresh

    /// <summary>
    /// Every step reads workingCopy, so call this after replacing the copy.
    /// </summary>
    private void RefreshAll()
    {
        RefreshProfiles(workingCopy.ProfileName);
        RefreshQuickAccessCommands();
        RefreshToolbarList();
        RefreshRibbonLayout();
        RefreshContextMenus();
        RefreshShortcuts();
    }

    #endregion

    #region Profiles

    private void RefreshProfiles(string? selectedProfileName)
    {
        // Clearing and refilling the list raises selection events, which the flag suppresses until
        // the finally block.
        refreshing = true;
        try
        {
            ProfileList.Items.Clear();
            foreach (string profileName in CustomizeUI.ListProfileNames())
                ProfileList.Items.Add(new ListBoxItem { Content = profileName, Tag = profileName });

            SelectItemByTag(ProfileList, selectedProfileName);
            // Called directly because ProfileList_SelectionChanged ignores events while refreshing
            // is set.
            UpdateProfileButtons();
            // Checked in order: customization disabled wins over everything; otherwise an empty or
            // null profile name means unsaved edits; otherwise the profile name is quoted.
            CurrentProfileDescription.Text = !workingCopy.IsCustomizationEnabled
                ? "Factory settings are active. UI customizations remain disabled until you load or save a profile."
                : string.IsNullOrEmpty(workingCopy.ProfileName)
                    ? "You are currently editing unsaved changes that are not associated with a saved profile."
                    : "You are currently editing the \"" + workingCopy.ProfileName + "\" profile.";
        }
        finally
        {
            refreshing = false;
        }
    }

    private string? SelectedProfileName => (ProfileList.SelectedItem as ListBoxItem)?.Tag as string;

    private void ProfileList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Button state is updated here only for user selections; refresh-driven changes handle it
        // themselves.
        if (!refreshing)
            UpdateProfileButtons();
    }

    private void UpdateProfileButtons()
    {
        // Load, overwrite and delete all act on the selected list entry, so all three need a
        // selection.
        bool profileSelected = SelectedProfileName != null;
        LoadProfileButton.IsEnabled = profileSelected;
        OverwriteProfileButton.IsEnabled = profileSelected;
        DeleteProfileButton.IsEnabled = profileSelected;
    }

    private void LoadProfile_Click(object? sender, RoutedEventArgs e)
    {
        string? name = SelectedProfileName;
        if (name == null)
            return;

        // Any answer other than Yes cancels, including closing the message box.
        if (MessageBox.Show(this, "Switch to the \"" + name + "\" profile now? Any un-applied changes in this dialog will be discarded.",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // On failure the message is shown and the method returns before the working copy is
        // replaced, so the current edits stay in the dialog.
        try
        {
            CustomizeUI.ActivateProfile(name);
        }
        catch
        {
            MessageBox.Show(this, "The selected profile could not be loaded.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The new copy reflects the activated profile and drops any un-applied edits in the
        // dialog.
        workingCopy = CustomizeUI.CreateWorkingCopy();
        RefreshAll();
    }

    private void SaveAsProfile_Click(object? sender, RoutedEventArgs e)
    {
        // The prompt starts with the current profile name filled in, and Owner keeps it tied to
        // this dialog.
        WpfTextPromptWindow prompt = new WpfTextPromptWindow("Save As New Profile", "Profile name:", workingCopy.ProfileName)
        {
            Owner = this
        };
        // ShowDialog returns a nullable bool; cancel or close gives something other than true.
        if (prompt.ShowDialog() != true)
            return;

        // Surrounding spaces are removed, so "  Design  " is saved as "Design" and an all-space
        // entry becomes empty and is ignored.
        string name = prompt.Value.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return;

        // Saving over an existing name needs a second confirmation.
        if (CustomizeUI.ProfileExists(name))
        {
            if (MessageBox.Show(this, "A profile named \"" + name + "\" already exists. Overwrite it?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        try
        {
            CustomizeUI.SaveProfile(name, workingCopy);
        }
        catch
        {
            MessageBox.Show(this, "The profile could not be saved.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // After saving, the profile is activated and a fresh copy is taken, so the dialog now
        // edits the saved profile rather than the old unsaved state.
        workingCopy.ProfileName = name;
        CustomizeUI.ActivateProfile(name);
        workingCopy = CustomizeUI.CreateWorkingCopy();
        RefreshAll();
    }

    private void OverwriteProfile_Click(object? sender, RoutedEventArgs e)
    {
        string? name = SelectedProfileName;
        if (name == null)
            return;

        if (MessageBox.Show(this, "Overwrite the \"" + name + "\" profile with the changes you are currently editing?",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            CustomizeUI.SaveProfile(name, workingCopy);
        }
        catch
        {
            MessageBox.Show(this, "The profile could not be saved.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Unlike load and save-as, overwrite keeps the current working copy. Only its name is
        // updated and the profile list is redrawn with that name selected.
        workingCopy.ProfileName = name;
        RefreshProfiles(name);
    }

    private void DeleteProfile_Click(object? sender, RoutedEventArgs e)
    {
        string? name = SelectedProfileName;
        if (name == null)
            return;

        if (MessageBox.Show(this, "Delete the \"" + name + "\" profile? This cannot be undone.",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        CustomizeUI.DeleteProfile(name);
        // The comparison ignores case. Deleting "Design" while editing "design" clears the name,
        // so the description then reports unsaved changes.
        if (string.Equals(workingCopy.ProfileName, name, StringComparison.OrdinalIgnoreCase))
            workingCopy.ProfileName = string.Empty;

        // Null is passed so no profile is requested as the selection after the deleted one
        // disappears.
        RefreshProfiles(null);
    }

    #endregion

    #region Shared command helpers

    private static string DescribeCommand(string commandName)
    {
        // A name the host cannot resolve is still listed, with "(unavailable)" appended, so stale
        // entries stay visible and removable.
        if (GlobalCore.UICallback.GetCommandByName(commandName) is not UiCommand command)
            return commandName + " (unavailable)";

        // A label "Fillet" for command "FilletEdges" shows as "Fillet (FilletEdges)". A blank or
        // whitespace label shows just "FilletEdges".
        return string.IsNullOrWhiteSpace(command.Label) ? commandName : command.Label + " (" + commandName + ")";
    }

    private static ListBoxItem CreateCommandItem(string commandName)
    {
        // Tag keeps the raw command name, so code can look up the command even though the
        // displayed text varies with the label.
        return new ListBoxItem { Content = DescribeCommand(commandName), Tag = commandName };
    }

    #endregion
}
