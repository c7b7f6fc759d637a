/*
 * Code-behind for a selection tools panel that shows or hides groups of controls. The constructor
 * resets the toggles from the current selection command settings and subscribes to a static
 * selection-changed event. Dispose removes that subscription, and because the event is static it
 * keeps this instance reachable until Dispose runs. The layout methods and checkbox handlers only
 * change visibility, row sizes and label text.
 */
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

using System;
using System.Linq;
using Avalonia.Controls;

public partial class WpfTopLevelSelectionGroup : WpfGroup, IDisposable
{
    public WpfTopLevelSelectionGroup()
    {
        InitializeComponent();

        // This must follow InitializeComponent, because it sets named controls that
        // InitializeComponent creates.
        ResetToggles();

        // Subscribe to selection change
        AbstractExecutive.StaticSelectionChanged += UpdateSelectionChange;
    }

    public void UseAnimationLayout(Control? timingOptions = null)
    {
        // insert the timing options one row below the sensitive transform row
        if (timingOptions is not null && SensitiveTransform.Parent is Control checkbox && checkbox.Parent is StackPanel advancedExpOptions)
        {
            // The new options go just after the checkbox's row. If either parent is not the
            // expected kind, nothing is inserted.
            var index = advancedExpOptions.Children.IndexOf(checkbox);
            advancedExpOptions.Children.Insert(index + 1, timingOptions);
        }

        // Hide advanced expansion settings
        AdvancedExpansionOptions.IsVisible = false;
        AdvancedExpansionPanel.IsVisible = false;
        foreach (var child in ToolsGrid.Children)
        {
            // Every child in row 2 is hidden, and then the row height is set to zero so the row
            // takes no space.
            if (Grid.GetRow(child) == 2)
            {
                child.IsVisible = false;
            }
        }

        // Shrink grid row to hide
        ToolsGrid.RowDefinitions[2].Height = new Avalonia.Controls.GridLength(0);
    }

    public void ShowSceneSelectionTools(bool visible)
    {
        FiltersGrid.IsVisible = ToolsGrid.IsVisible = visible;
        
        // Every Label in the filters grid gets this text, whether the tools are shown or hidden.
        var labels = FiltersGrid.Children.OfType<Label>();
        foreach (var label in labels)
        {
            label.Content = "Scene Selection Filters:";
        }
        
        // A null IsChecked counts as unchecked here.
        BrushSizePanel.IsVisible = visible && UsePaintCheck.IsChecked == true;
    }

    public void Dispose()
    {
        AbstractExecutive.StaticSelectionChanged -= UpdateSelectionChange;
    }

    public void ResetToggles()
    {
        ContinuousToggleButton.IsChecked = false;
        UsePaintCheck.IsChecked = false;

        var settings = Global.GetSelectionCmdMode();
        // If there are no settings, the panel keeps its current visibility.
        if (settings is not null)
        {
            if (settings.AdvancedExpansionEnabled)
                AdvancedExpansionPanel.IsVisible = true;
            else
                AdvancedExpansionPanel.IsVisible = false;
        }
    }

    public void UpdateSelectionChange()
    {
    }
    
    private void OnAdvancedExpansionCheckboxChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The sender must be a CheckBox whose IsChecked is not null.
        if ((sender as CheckBox)!.IsChecked!.Value)
            AdvancedExpansionPanel.IsVisible = true;
        else
            AdvancedExpansionPanel.IsVisible = false;
    }

    private void UsePaintCheck_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (UsePaintCheck.IsChecked!.Value)
            BrushSizePanel.IsVisible = true;
        else
            BrushSizePanel.IsVisible = false;
    }
}
