/*
 * Ribbon tab whose content is loaded from its paired markup.
 */
#nullable disable

using System;
using ActiproSoftware.UI.Avalonia.Controls.Bars;

namespace Teltazo.Cyborg3D
{
    public partial class WPFTabProperties : RibbonTabItem
    {
        /// <summary>
        /// Makes Avalonia apply the RibbonTabItem theme instead of looking up styles keyed to this
        /// subclass.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(RibbonTabItem);

        public WPFTabProperties() => InitializeComponent();
    }
}
