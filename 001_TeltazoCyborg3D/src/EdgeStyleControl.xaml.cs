/*
 * Code-behind for an edge-style panel: each button or key handler takes the view model from the
 * DataContext and forwards a smooth or crease command to it.
 */
using Teltazo.SolidsSharp;
using Teltazo.VPGAGraphics;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFMesh;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Teltazo.GraphicsTypes;

namespace Teltazo.Cyborg3D
{
    /// <summary>
    /// Interaction logic for EdgeStyleControl.xaml
    /// </summary>
    public partial class EdgeStyleControl : UserControl
    {
        /// <summary>
        /// The as cast yields null when DataContext is unset or of another type, and every handler
        /// calls through it, so DataContext must hold an EdgeStyleViewModel before any event fires.
        /// </summary>
        private EdgeStyleViewModel ViewModel
        {
            get { return this.DataContext as EdgeStyleViewModel; }
        }
        public EdgeStyleControl()
        {
            InitializeComponent();
        }

        private void smoothButton_Checked(object sender, RoutedEventArgs e) // can't rely on checked because ObservableCollection menu doesn't work
        {
            ViewModel.SendSetSmoothCommand();
        }

        private void creaseButton_Checked(object sender, RoutedEventArgs e)
        {
            ViewModel.SendSetCreaseCommand();
        }

        /// <summary>
        /// Enter in the fillet distance field resends the crease command rather than a command of
        /// its own; other keys send nothing.
        /// </summary>
        private void filletDistance_KeyDown(object sender, KeyEventArgs e)
        {
            // fire change only after return pressed
            if (e.Key == Key.Enter)
                ViewModel.SendSetCreaseCommand();
        }

        private void filletCheckbox_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
