/*
 * Ribbon tab whose content comes from its paired AXAML markup, loaded at construction, while it
 * keeps the standard ribbon tab look.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia.Platform;
using System.Xml.Serialization;

namespace Teltazo.AvaloniaUI
{
    public partial class WPFTabSketching : RibbonTabItem
    {
        /// <summary>
        /// Avalonia picks styles by this key, so without it the subclass would not match the themes
        /// written for RibbonTabItem.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(RibbonTabItem);

        public WPFTabSketching()
        {
            InitializeComponent();
        }
    }
}
