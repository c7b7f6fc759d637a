/*
 * Ribbon tab whose constructor only loads the layout declared in its XAML through
 * InitializeComponent.
 */
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Teltazo.WPFCommon;
using System.Windows;

namespace Teltazo.WPFBrep
{
    /// <summary>
    /// Interaction logic for WPFTabBrepModeling.xaml
    /// </summary>
    public partial class WPFTabBrepModeling : Tab
    {
        public WPFTabBrepModeling()
        {
            InitializeComponent();
        }
    }
}
