/*
 * Code-behind for a fillet group panel that forwards a command to its embedded selection list and
 * reacts to three combo boxes. Choosing "All Crease Edges" takes the FilletCmdMode from
 * DataContext, scans the original brep's edges and adds each manifold edge that fails the G2 test
 * to the active fillet group. The other two combo boxes only toggle the visibility of the variable
 * radius and blend scale panels.
 */
using Avalonia.Controls;
using Teltazo.VPGATopLevelObjects;
using Avalonia;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Interactivity;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Fillet;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfFilletGroup : WpfGroup
    {
        public WpfFilletGroup()
        {
            GroupVisibility = true;
            InitializeComponent();
        }

        //Commands
        public void SetCommand(AbstractTopLevelCommand cmd)
        {
            // The command is only passed through; this panel keeps no reference to it.
            filletSubObjSelectionList.SetCommand(cmd);
        }

        //Properties
        private bool GroupVisibility { get; set; }

        //Event Handlers

        // Updates the selection for fillet subobjects based on the selected criteria
        // Supports options for crease edges etc...
        private void MegaSelectionComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // A cleared selection reports null, and returning here avoids calling ToString on it.
            if (MegaSelectionComboBox.SelectedItem == null)
                return;

            var selectedItem = MegaSelectionComboBox.SelectedItem.ToString();
            // The fillet groups, the active index and the source brep all come from this
            // DataContext.
            var filletMatCmdMode = DataContext as FilletCmdMode;

            // BREP 
            if (selectedItem == "All Crease Edges")
            {
                //Only continue if there is an active fillet group
                if (filletMatCmdMode.ActiveFilletGroup >= 0 && filletMatCmdMode.ActiveFilletGroup < filletMatCmdMode.FilletGroups.Size)
                {
                    var activeGroup = filletMatCmdMode.FilletGroups[filletMatCmdMode.ActiveFilletGroup];

                    // Get the original clone brep geometry
                    var brep = filletMatCmdMode.BrepFilletCommand.OriginalBrepGeometry;

                    // Get all edges and then find those that are crease edges
                    var edges = brep.GetEdges();
                    // Crease edges are gathered in this pass and added to the group in a separate
                    // loop below.
                    var removeEdges = new IwTArray<IwEdge>();
                    foreach (var edge in edges)
                    {
                        // Only manifold edges, where the edge is shared by two faces, are tested
                        // for continuity.
                        if (edge.IsManifold())
                        {
                            // Any edge that fails the G2 check with these arguments counts as a
                            // crease.
                            if (!edge.IsG2ContinuityEdge(0.1, 6))
                            {
                                removeEdges.Add(edge);
                            }
                        }
                    }

                    foreach (var edge in removeEdges)
                    {
                        // Each crease edge is added to the active group by its unique id, together
                        // with its start vertex point.
                        IwFilletInterface.AddEdgeStringNew(brep, edge.UniqueId, 
                            filletMatCmdMode.FilletGroups, filletMatCmdMode.ActiveFilletGroup, edge.StartVertex.Point);
                    }
                }
            }
        }

        // Hides or shows the variable radius panel
        private void ComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Only index 2 shows the variable radius panel; any other index, including -1 for no
            // selection, hides it.
            if (
                ShapeTypeComboBox.SelectedIndex == 2)
            {
                VariableRadiusPanel.IsVisible = true;
            }
            else
            {
                VariableRadiusPanel.IsVisible = false;
            }
        }

        private void CrossSectionComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Indices above 2 show the blend scale panel, while 0 to 2 and -1 hide it.
            if (CrossSectionComboBox.SelectedIndex > 2)
            {
                // Show the radius scale
                BlendScalePanel.IsVisible = true;
            }
            else
            {
                //hide the radius scale
                BlendScalePanel.IsVisible = false;
            }
        }
    }
}
