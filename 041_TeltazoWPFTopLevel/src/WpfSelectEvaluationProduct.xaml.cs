/*
 * Shows a dialog with three product checkboxes that the click handlers keep mutually exclusive,
 * starting with SubD2CAD checked. When the window closes, the checked box is turned into a single
 * bit in BitFlags.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using ActiproSoftware.Windows.Controls.Ribbon.Implementation;
using System.ComponentModel;


namespace Teltazo.WPFTopLevel
{
    public partial class WpfSelectEvaluationProduct : Window
    {
        /// <summary>
        /// Set only in OnClosing: 4 (1 &lt;&lt; 2) for SubD2CAD, 64 (1 &lt;&lt; 6) for CAD2Poly, 2
        /// (1 &lt;&lt; 1) for CAD2Print; it stays 0 if none is checked.
        /// </summary>
        public int BitFlags { get; set; }
        public WpfSelectEvaluationProduct()
        {
            InitializeComponent();
            SubD2CADCheck.IsChecked = true; ;
            CAD2PolyCheck.IsChecked = false;
            CAD2PrintCheck.IsChecked = false;
        }

        // Close dialog box; the result is written while closing
        void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Each branch assigns rather than ORs, so if more than one box were checked, the last
            // one tested would decide the value.
            if (SubD2CADCheck.IsChecked.Value)
            {
                BitFlags = 1 << 2;
            }
            if (CAD2PolyCheck.IsChecked.Value)
            {
                BitFlags = 1 << 6;

            }
            if (CAD2PrintCheck.IsChecked.Value)
            {
                BitFlags = 1 << 1;
            }
        }

        private void CAD2Print_Click(object sender, RoutedEventArgs e)
        {
            // Each click handler checks its own box and clears the other two, so exactly one stays
            // checked.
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

        private void SubD2CAD_Click(object sender, RoutedEventArgs e)
        {
            SubD2CADCheck.IsChecked = true;
            CAD2PolyCheck.IsChecked = false;
            CAD2PrintCheck.IsChecked = false;
        }
    }
}
