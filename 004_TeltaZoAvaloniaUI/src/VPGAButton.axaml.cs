/*
 * A bar toggle button that uses the stock bar toggle button look and exposes its checked state and
 * tag to command parameters.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using ActiproSoftware.UI.Avalonia.Controls.Bars;

namespace Teltazo.AvaloniaUI;

public partial class VPGAButton : BarToggleButton, ICheckableCommandParameter
{
    /// <summary>
    /// Makes the control take the BarToggleButton style instead of looking up a style keyed to this
    /// subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(BarToggleButton);

    public bool Handled { get; set; }

    public VPGAButton()
    {
        InitializeComponent();
    }

    public void ToggleButton_Click(object? sender, RoutedEventArgs e)
    {
        OnClick();
    }

    bool? ICheckableCommandParameter.IsChecked
    {
        get => base.IsChecked;
        // A null from the interface becomes false, so setting it this way never leaves the button
        // indeterminate.
        set => base.IsChecked = value ?? false;
    }

    object? ICheckableCommandParameter.Tag
    {
        get => base.Tag;
        set => base.Tag = value;
    }
}
