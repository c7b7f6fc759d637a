/*
 * A dialog that keeps its result in public fields read after it closes: whether face groups are to
 * be sewn and whether it was cancelled. VPGAExportGeom pairs a geometric object with an export
 * flag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public class VPGAExportGeom
    {
        public bool ExportNode { get; set; }
        public AbsGeometricObject geomObject { get; set; }

        public VPGAExportGeom(AbsGeometricObject obj)
        {
            geomObject = obj;
            // Every wrapped object starts marked for export.
            ExportNode = true;
        }
    }

    public partial class WpfExportObjWindow : ApplicationWindow
    {
        public bool Cancel;
        public bool SewFaceGroups;


        public WpfExportObjWindow()
        {
            InitializeComponent(true);
            // The window position comes from GlobalCore.UICallback rather than a fixed location.
            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();
            SewFaceGroups = false;
            Cancel = false;
        }

        public void SewFaceGroups_Click(object sender, RoutedEventArgs e)
        {
            // The field follows the check box state on each click.
            if ((sender as CheckBox).IsChecked.Value == true)
                SewFaceGroups = true;
            else
                SewFaceGroups = false;
        }
        public void OK_Click(object sender, RoutedEventArgs e)
        {
            Cancel = false;
            this.Close();
        }
        public void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel stays true after Close, so the caller can tell this exit from OK.
            Cancel = true;
            this.Close();
        }
    }
}
