/*
 * A tree-based selection window where each tree item holds its geometry node as the first entry of
 * its Resources. Checkbox handlers find that node by walking from the checkbox up to its tree
 * item. On load, each checkbox and its node's ExportNode flag are set from whether the node's
 * geometry object is selected in the open context; clicks then toggle the flag.
 */
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using static Teltazo.VPGATopLevelObjects.Global;
using Teltazo.PelsaVia;

namespace Teltazo.Cyborg3D
{
    public partial class CADBrepSelection : ApplicationWindow
    {
        public CADBrepSelection()
        {
            // The cast gives null if the callback returns something that is not a Window.
            Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            this.InitializeComponent();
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
            CheckBox c = sender as CheckBox;
            // This walk assumes the checkbox sits directly in a Grid whose templated parent is the
            // TreeViewItem.
            Grid g = c.Parent as Grid;
            TreeViewItem itm = g.TemplatedParent as TreeViewItem;
            VPGAImportGeom VIG = GetNodeFromTVItem(itm);
            VIG.ExportNode = !VIG.ExportNode;
        }


        private void myCheck_Loaded(object sender, RoutedEventArgs e)
        {
            CheckBox c = sender as CheckBox;
            Grid g = c.Parent as Grid;
            TreeViewItem itm = g.TemplatedParent as TreeViewItem;
            VPGAImportGeom VIG = GetNodeFromTVItem(itm);
            VIG.ExportNode = !VIG.ExportNode;
            // Unselected objects get an unchecked box and a false flag. Selected ones get a true
            // flag, and the box state is left as it is.
            if (!OpenContext.ObjectExec.IsObjectSelected(VIG.geomObject))
            {
                c.IsChecked = false;
                VIG.ExportNode = false;
                return;
            }
            VIG.ExportNode = true;
        }

        private VPGAImportGeom GetNodeFromTVItem(TreeViewItem itm)
        {
            VPGAImportGeom VIG = null;
            // Only the first Resources entry is read, and its value must be a VPGAImportGeom or
            // the cast throws.
            IEnumerator<KeyValuePair<object, object>> itr = itm.Resources.GetEnumerator();
            itr.MoveNext();
            object o = itr.Current.Key;
            VIG = (VPGAImportGeom)itr.Current.Value;

            return VIG;
        }
    }
}
