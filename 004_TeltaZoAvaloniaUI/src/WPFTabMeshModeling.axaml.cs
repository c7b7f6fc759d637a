/*
 * Defines a ribbon tab that is built from its markup and styled as a plain ribbon tab.
 */
using System;
using Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Controls.Bars;

namespace Teltazo.AvaloniaUI;

public partial class WPFTabMeshModeling : RibbonTabItem
{
    /// <summary>
    /// Without this, styles keyed to RibbonTabItem would not match this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(RibbonTabItem);
    public WPFTabMeshModeling()
    {
        this.InitializeComponent();
    }
}
