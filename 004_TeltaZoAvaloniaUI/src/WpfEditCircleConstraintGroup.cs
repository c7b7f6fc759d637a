/*
 * Defines a WpfGroup control that is built from XAML loaded in its constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfEditCircleConstraintGroup : WpfGroup
    {
        public WpfEditCircleConstraintGroup()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// AvaloniaXamlLoader.Load fills this instance from the XAML matching its type.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
