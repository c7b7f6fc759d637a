/*
 * Defines a ribbon tab whose content is declared in its companion XAML markup.
 */
using System.Windows;

using ActiproSoftware.Windows.Controls.Ribbon.Controls;

namespace Teltazo.WPFRevEng
{
    public partial class WPFTabReverseEngineering : Tab
    {
        public WPFTabReverseEngineering()
        {
            // Builds the tab's markup-declared controls; without this call the tab stays empty.
            InitializeComponent();
        }
    }
}
