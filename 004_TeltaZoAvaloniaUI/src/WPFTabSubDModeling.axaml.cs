/*
 * Defines a ribbon tab whose content loads from its companion XAML markup at construction.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using ActiproSoftware.UI.Avalonia.Themes;
using ActiproSoftware.UI.Avalonia.Controls.Bars;

namespace Teltazo.AvaloniaUI
{
    public partial class WPFTabSubDModeling : ActiproSoftware.UI.Avalonia.Controls.Bars.RibbonTabItem
    {
        /// <summary>
        /// Reports the base tab type as style key, so Avalonia applies the stock ribbon tab theme;
        /// otherwise this subclass would match no styles.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.RibbonTabItem);

        public WPFTabSubDModeling()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            // The generated loader also binds the named groups and buttons to their fields.
            InitializeComponent(true);
        }
    }
}
