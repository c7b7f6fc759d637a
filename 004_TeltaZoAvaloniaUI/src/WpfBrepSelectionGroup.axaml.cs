/*
 * Builds the group's layout, resets its toggles, then subscribes to a static selection-changed
 * event so each instance hears selection changes.
 */
using Teltazo.AvaloniaUI;
using Teltazo.SubCommands;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfBrepSelectionGroup : Teltazo.AvaloniaUI.WpfGroup
    {
        public WpfBrepSelectionGroup()
        {
            InitializeComponent();
            ResetToggles();

            // The event is static, so every constructed group instance stays subscribed.
            AbstractExecutive.StaticSelectionChanged += UpdateSelectionChange;
        }

        public void ResetToggles()
        {
        }

        public void UpdateSelectionChange()
        {
        }
    }
}
