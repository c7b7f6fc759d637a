/*
 * Defines a ribbon tab whose content comes from its paired XAML markup.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;

namespace Teltazo.AvaloniaUI
{
    public partial class WPFTabObjectCreation : RibbonTabItem
    {
        public WPFTabObjectCreation()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Makes this subclass use the theme defined for RibbonTabItem instead of needing its own.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(RibbonTabItem);
    }
}
