/*
 * Defines a ribbon tab whose content comes from its paired markup and which uses the stock ribbon
 * tab look.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Teltazo.AvaloniaUI;

public partial class WPFTabObjectLevelArtToPart : ActiproSoftware.UI.Avalonia.Controls.Bars.RibbonTabItem
{
    public WPFTabObjectLevelArtToPart()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Without this, Avalonia would look up a theme keyed on the subclass type, and the tab would
    /// get no template.
    /// </summary>
    protected override Type StyleKeyOverride =>
                     typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.RibbonTabItem);
}
