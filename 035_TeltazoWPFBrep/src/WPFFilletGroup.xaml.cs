/*
 * Code-behind for a fillet group panel that reacts to three combo boxes. Choosing "All Crease
 * Edges" in the mega-selection box takes the brep from the fillet command mode in DataContext. It
 * keeps the manifold edges that fail the G2 continuity test, adds each one to the current fillet
 * set, then refreshes the selection. The other two boxes show or collapse option panels based on
 * the selected index.
 */
using Teltazo.CoreBrep;
using Teltazo.CoreCommon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Fillet;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFCommon;
using System.Windows;
using System.Windows.Controls;

namespace Teltazo.WPFBrep
{
    /// <summary>
    /// Interaction logic for WpfFilletGroup.xaml
    /// </summary>
    public partial class WpfFilletGroup : WpfGroup
    {
        private Visibility GroupVisibility { get; set; }

        public WpfFilletGroup()
        {
            GroupVisibility = Visibility.Visible;
            InitializeComponent();
        }

        private void MegaSelectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem can be null when nothing is selected, and returning here keeps ToString
            // from running on null.
            if (this.MegaSelectionComboBox.SelectedItem == null)
            {
                return;
            }
            string selection = this.MegaSelectionComboBox.SelectedItem.ToString();
            FilletCmdMode fmode = this.DataContext as FilletCmdMode;
            if (selection == "All Crease Edges")
            {
                // The range check guards the FilletSets indexer, so a group index of -1 or one
                // past the end skips the whole step.
                if (fmode.CurrentFilletGroup >= 0 && fmode.CurrentFilletGroup < fmode.FilletSets.Size)
                {
                    var fset = fmode.FilletSets[fmode.CurrentFilletGroup];
                    IwBrep brep = ((VPGATopLevelSubObjectSelectionCmdMode)fmode).BrepObject.Brep;
                    IwTArray<IwEdge> brepedges = brep.GetEdges();
                    IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
                    foreach (IwEdge edge in brepedges)
                    {
                        // A crease edge here is a manifold edge for which IsG2ContinuityEdge,
                        // called with the arguments shown, returns false.
                        if (edge.IsManifold() && !edge.IsG2ContinuityEdge(0.1, 6))
                        {
                            edges.Add(edge);
                        }
                    }
                    // Every qualifying edge is collected before any is added, so filtering
                    // finishes before the fillet sets change.
                    foreach (IwEdge edge in edges)
                    {
                        // Each edge goes into the current group by its UniqueId, with its start
                        // vertex point.
                        IwFilletInterface.AddEdgeStringNew(brep, edge.UniqueId, fmode.FilletSets, fmode.CurrentFilletGroup, edge.StartVertex.Point);
                    }
                    // The selection is refreshed once, after all edges are added.
                    fmode.UpdateSelection();
                }
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the third item (index 2) shows the variable radius panel.
            if(ShapeTypeComboBox.SelectedIndex == 2)
            {
                VariableRadiusPanel.Visibility = Visibility.Visible;
            }
            else
            {
                VariableRadiusPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void CrossSectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Indices 3 and above show the blend scale panel, and 0 to 2 collapse it.
            if (CrossSectionComboBox.SelectedIndex > 2)
            {
                BlendScalePanel.Visibility = Visibility.Visible;
            }
            else
            {
                BlendScalePanel.Visibility = Visibility.Collapsed;
            }
        }
    }
}
