/*
 * Shows three checkboxes for choosing a product to evaluate and stores the choice as a single
 * number in BitFlags when the window closes. Each checkbox's toggle handler calls its click
 * handler only when the box becomes checked, and that handler checks the box and unchecks the
 * other two. OK just closes the window, and the closing handler reads the boxes to set BitFlags.
 */
using System.Collections.Generic;
using System.ComponentModel;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// 
    /// Dialog that lets the user select the product to evaluate.
    /// The selection is returned in BitFlags when the dialog closes.
    /// 
    /// </summary>
    public partial class WpfSelectEvaluationProduct : ApplicationWindow
	{
        public WpfSelectEvaluationProduct()
        {
			InitializeComponent();

			// Starts with SubD2CAD selected, so closing without changes gives BitFlags 4.
			SubD2CADCheck.IsChecked = true;
            CAD2PolyCheck.IsChecked = false;
            CAD2PrintCheck.IsChecked = false;
        }

        private void AvaloniaEvent1(object sender, WindowClosingEventArgs e)
        {
            OnClosing(sender, e);
        }

        private void AvaloniaEvent2(object sender, RoutedEventArgs e)
        {
            // Unchecking is ignored, so clicking the selected box clears it and leaves no box
            // selected. BitFlags then keeps its previous value on close.
            if (((ToggleButton)sender).IsChecked.GetValueOrDefault())
                SubD2CAD_Click(sender, e);
        }

        private void AvaloniaEvent3(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton)sender).IsChecked.GetValueOrDefault())
                CAD2Poly_Click(sender, e);
        }

        private void AvaloniaEvent4(object sender, RoutedEventArgs e)
        {
            if (((ToggleButton)sender).IsChecked.GetValueOrDefault())
                CAD2Print_Click(sender, e);
        }

        private void AvaloniaEvent5(object sender, RoutedEventArgs e)
        {
            OK_Click(sender, e);
        }

		private void OK_Click(object sender, RoutedEventArgs e) => Close();

        public int BitFlags { get; set; }

        #region Event Handler
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            // The checks run in order and a later match overwrites an earlier one. For example,
            // CAD2Poly alone gives 64, and if several boxes were checked, CAD2Print's 2 would win.
            if (SubD2CADCheck.IsChecked.Value)
                BitFlags = 4;

            if (CAD2PolyCheck.IsChecked.Value)
                BitFlags = 64;

            if (CAD2PrintCheck.IsChecked.Value)
                BitFlags = 2;
        }
        private void CAD2Print_Click(object sender, RoutedEventArgs e)
        {
            SubD2CADCheck.IsChecked = false;
            CAD2PolyCheck.IsChecked = false;
            CAD2PrintCheck.IsChecked = true;
        }

        private void CAD2Poly_Click(object sender, RoutedEventArgs e)
        {
            SubD2CADCheck.IsChecked = false;
            CAD2PolyCheck.IsChecked = true;
            CAD2PrintCheck.IsChecked = false;
        }

        /// <summary>
        /// Selecting one product clears the other two, so at most one box is checked when the
        /// closing handler runs.
        /// </summary>
        private void SubD2CAD_Click(object sender, RoutedEventArgs e)
        {
            SubD2CADCheck.IsChecked = true;
            CAD2PolyCheck.IsChecked = false;
            CAD2PrintCheck.IsChecked = false;
        }
        #endregion
    }
}
