/*
 * Defines a ribbon tab whose content comes from its paired AXAML markup, loaded when the tab is
 * constructed.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Runtime;

namespace Teltazo.AvaloniaUI
{
    public partial class WPFTabMeshReverseEngineering : RibbonTabItem
    {
        /// <summary>
        /// Avalonia looks up control themes by exact type, so this subclass reuses the
        /// RibbonTabItem theme; otherwise it would render without one.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(RibbonTabItem);

        public WPFTabMeshReverseEngineering()
        {
            this.InitializeComponent();
        }
    }
}
