using System;
using Avalonia.Controls;
using ActiproSoftware.UI.Avalonia;
using ActiproSoftware.UI.Avalonia.Controls.Bars;


namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Represents the main user interface tab for performing object conversion operations in the application.
    /// </summary>
    /// <remarks>The WPFTabObjectConversion class serves as the UI container for commands related to object
    /// conversion, such as converting models between different geometry formats (NURBS, SubD, and Mesh). It
    /// encapsulates command buttons and groups necessary for these operations. Typically, this class is used within the
    /// application's ribbon or toolbar to provide user access to conversion functionality. All conversion commands are
    /// exposed as button controls for user interaction. This class inherits from a specialized ribbon tab item, making
    /// it suitable for integration into modern ribbon-style UIs.</remarks>
    public partial class WPFTabObjectConversion : RibbonTabItem
    {
        public WPFTabObjectConversion() : base()
        {
            // Loads the paired markup, which builds the conversion group and its buttons.
            InitializeComponent();
        }

        /// <summary>
        /// Avalonia picks a control's style by this key. Returning the base RibbonTabItem type lets
        /// this subclass reuse the library's ribbon tab theme; without it, the lookup would use the
        /// derived type, which has no theme of its own.
        /// </summary>
        protected override Type StyleKeyOverride
        {
            get { return typeof(RibbonTabItem); }
        }
    }
}
