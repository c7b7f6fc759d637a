/*
 * Shows a window, owned by the main window, in which a tree view lists graphic objects, each
 * paired with an export flag. Each tree item stores its VPGAImportGeom as an entry in its own
 * resource dictionary, and both checkbox handlers go from the checkbox up to the item to read it.
 * When a checkbox loads, its flag and check state follow whether the object is selected in the
 * open context. Each later click flips the flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Teltazo.VPGASubObjectCommands.GlobalFramework;

namespace Teltazo.Cyborg3D
{
    using VPGATopLevelObjects = Teltazo.VPGATopLevelObjects;

    /// <summary>
    /// Pairs a graphic object with a flag telling whether it is exported, and new instances start
    /// with the flag set.
    /// </summary>
    public class VPGAImportGeom
    {
        public bool ExportNode { get; set; }
        public VPGATopLevelObjects.GraphicObject geomObject { get; set; }
        public VPGAImportGeom(VPGATopLevelObjects.GraphicObject obj)
        {
            this.geomObject = obj;
            ExportNode = true;
        }
    }

    /// <summary>
    /// Interaction logic for CADBrepSelection.xaml
    /// </summary>
    public partial class CADBrepSelection : Window
    {
        public CADBrepSelection()
        {
            Owner = UICallback.GetMainWindow() as Window;
            InitializeComponent();
        }

        private void importSelectedButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void selectAllButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void clearSelectionButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void myCheck_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // These steps expect the checkbox to sit directly in a Grid inside the TreeViewItem
            // template, and the as casts give null for any other layout.
            Grid gr = cb.Parent as Grid;
            TreeViewItem tvi = gr.TemplatedParent as TreeViewItem;
            VPGAImportGeom vg = GetNodeFromTVItem(tvi);

            vg.ExportNode = !vg.ExportNode;
        }

        private void myCheck_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            Grid gr = cb.Parent as Grid;
            TreeViewItem tvi = gr.TemplatedParent as TreeViewItem;
            VPGAImportGeom vg = GetNodeFromTVItem(tvi);

            vg.ExportNode = !vg.ExportNode;

            // The object is cast to GraphicNode for the selection check. An object that is not
            // selected unchecks its box. A selected one leaves the box as it was and sets the
            // flag.
            if (!VPGATopLevelObjects.Global.OpenContext.ObjectExec.IsSelected((VPGATopLevelObjects.GraphicNode)vg.geomObject))
            {
                cb.IsChecked = false;
                vg.ExportNode = false;
            }
            else
            {
                vg.ExportNode = true;
            }
        }

        private VPGAImportGeom GetNodeFromTVItem(TreeViewItem itm)
        {
            // Takes the first entry of the item's resource dictionary as its node. This expects at
            // least one entry, and the cast throws unless that value is a VPGAImportGeom.
            System.Collections.IDictionaryEnumerator e = itm.Resources.GetEnumerator();
            e.MoveNext();
            object oKey = e.Key as object;
            VPGAImportGeom node = (VPGAImportGeom)e.Value;
            return node; 
        }

    }
}
