/*
 * Defines a WpfGroup control whose visual content comes from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfConstraintOffsetGroup : WpfGroup
    {
        public WpfConstraintOffsetGroup()
        {
            // Builds the content from markup before the control is used.
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
