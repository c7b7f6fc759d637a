/*
 * Defines a ribbon tab whose content is loaded from its paired XAML and styled like a plain ribbon
 * tab.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Teltazo.AvaloniaUI;

public partial class WPFTabReverseEngineering : ActiproSoftware.UI.Avalonia.Controls.Bars.RibbonTabItem
{
    /// <summary>
    /// Returning the base type makes Avalonia apply the RibbonTabItem theme to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride =>
        typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.RibbonTabItem);

    public WPFTabReverseEngineering()
    {
       
        InitializeComponent();
        
    }
}
