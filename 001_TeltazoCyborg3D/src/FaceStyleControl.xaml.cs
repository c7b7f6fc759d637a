/*
 * Code-behind for a face-style panel: three click handlers each forward one FaceSubDStyle value to
 * the view model read from the DataContext.
 */
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFMesh;
using System.Windows;
using System.Windows.Controls;
using Teltazo.GraphicsTypes;

namespace Teltazo.Cyborg3D
{
    /// <summary>
    /// Interaction logic for FaceStyleControl.xaml
    /// </summary>
    public partial class FaceStyleControl : UserControl
    {
        /// <summary>
        /// Public, and null unless DataContext is a FaceStyleViewModel, in which case the click
        /// handlers throw when they call through it.
        /// </summary>
        public FaceStyleViewModel ViewModel
        {
            get { return this.DataContext as FaceStyleViewModel; }
        }
        public FaceStyleControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The quad button maps to Catmull-Clark subdivision, the tri button below to triangle
        /// subdivision, and the planar button to no subdivision style.
        /// </summary>
        private void quadButton_Click(object sender, RoutedEventArgs e) // can't rely on checked because ObservableCollection menu doesn't work
        {
            ViewModel.SendStyleCommand(FaceSubDStyle.SubdivisionCatmullClark);
        }

        private void triButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SendStyleCommand(FaceSubDStyle.SubdivisionTriangle);
        }

        private void planarButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SendStyleCommand(FaceSubDStyle.Planar);
        }
    }
}
