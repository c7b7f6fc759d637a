/*
 * Group control whose constructor builds its content from the paired Avalonia markup file.
 */
namespace Teltazo.AvaloniaUI
{
    public partial class WpfEditConeConstraintGroup : WpfGroup
    {
        public WpfEditConeConstraintGroup()
        {
            InitializeComponent();
        }
    }
}
