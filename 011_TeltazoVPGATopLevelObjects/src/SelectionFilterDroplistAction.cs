using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary> 
    /// A drop list that allows the selected object, face, or edge filtering values 
    /// to be changed.
    /// </summary>
    public class SelectionFilterDroplistAction : DropListAction
    {
        /// <summary>
        /// Create the drop list for SubObject Section and Move modes.
        /// This names the list: Selection Filter
        /// Adds: Edges, Faces, or Vertices
        /// and sets the default to Edges.
        /// </summary>
        public SelectionFilterDroplistAction(GraphicsViewControl context)
            : base("Selection Filter", context, "Edges", "Faces", "Vertices")
        {}

        /// <summary> 
        /// This takes advantage of a design principal of ToolbarParameterBase 
        /// to automatically set the value of its parent.Action when the array
        /// index is changed.
        /// </summary>       
        protected override void OnSelectedIndexChanged(int index)
        {
            // The drop list runs under whatever mode is current, so it only applies when that mode
            // is a sub-object selection mode; under any other mode the change is ignored.
            VPGASubObjectSelectionCmdMode mode = Teltazo.SolidsSharp.Core.GlobalCore.CommandModeController.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
            if (ReferenceEquals(mode, null))
                return;

            // The index follows the order the entries were given to the base constructor: 0 is
            // Edges, 1 is Faces and anything else is Vertices.
            if (index == 0)
            {
                //if edges are going to be selected
                //we don't want to pop up model events and that model event had to
                //update the selection filter to cause the model events to be popped up
                mode.ActiveFilterOptions = SubObjectOptions.SelectElement | SubObjectOptions.DisableModelEvents;
                mode.ActiveSelectionFilter = TopologyType.Edge;
            }
            else if (index == 1)
            {
                // Faces use the bare Selection option, which is the one value MouseDown tests by
                // equality when it decides that faces take part in loop or ring picking.
                mode.ActiveFilterOptions = SubObjectOptions.SelectElement;
                mode.ActiveSelectionFilter = TopologyType.Face;
            }
            else
            {
                // Vertex picking adds DisableOffSectionSelect on top of plain selection.
                mode.ActiveFilterOptions = SubObjectOptions.SelectElement | SubObjectOptions.DisableOffSectionSelect;
                mode.ActiveSelectionFilter = TopologyType.Vertex;
            }
        }
    }
}
