/*
 * Code-behind for a WpfGroup subclass whose only behavior is loading its XAML layout when
 * constructed.
 */
using System.Windows;
using System.Windows.Controls;
using Teltazo.WPFCommon;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfSubDToMeshGroup.xaml
    /// </summary>
    public partial class WpfSubDToMeshGroup : WpfGroup
    {
        public WpfSubDToMeshGroup()
        {
            // Loads the XAML markup; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
