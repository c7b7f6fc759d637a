/*
 * Avalonia control derived from WpfGroup whose constructor loads its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfMeshToSubDGroup : WpfGroup
    {
        public WpfMeshToSubDGroup()
        {
            InitializeComponent();
        }
    }
}
