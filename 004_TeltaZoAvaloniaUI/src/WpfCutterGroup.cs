using Avalonia.Controls;


namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for WpfCutterGroup.axaml
    /// </summary>
    public partial class WpfCutterGroup : WpfGroup
    {
        /// <summary>
        /// Panel has no code-behind logic; the buttons, checkboxes and lists bind to properties of
        /// its DataContext.
        /// </summary>
        public WpfCutterGroup()
        {
            // Must run first so the named controls such as label1 exist before use.
            InitializeComponent();
        }
    }


}
