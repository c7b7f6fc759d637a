/*
 * A ToggleButton subclass that takes its style and theme under its own type rather than
 * ToggleButton's.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI
{
    public partial class VPGAToggleButton : ToggleButton
    {
        /// <summary>
        /// Returning its own type makes style selectors match VPGAToggleButton instead of the base
        /// ToggleButton.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(VPGAToggleButton);

        public VPGAToggleButton()
        {
            InitializeComponent();
            this.SetResourceReference(ToggleButton.ThemeProperty, typeof(VPGAToggleButton));
        }
    }
}
