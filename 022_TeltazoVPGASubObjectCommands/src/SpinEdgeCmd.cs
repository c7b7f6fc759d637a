/*
 * Replaces a selected mesh edge with one that connects a different pair of vertices across the
 * faces it borders. ExecuteInternal requires exactly two selected edges. On each side, it finds
 * the edge two CCWPolyEdge steps from the first selected edge and from its Mate. It removes the
 * selected edges, creates a new edge between the start vertices of those two edges, and returns
 * the new edge as the selection. UndoInternal reverses the creation before the removal, then
 * undoes the tweak table edits.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class SpinEdgeCmd : InteractiveCommand
    {
        private IwRemoveEdgesPMO m_removeEdgesPMO;
        private IwCreatePolyEdgePMO m_createEdgePMO;

        public SpinEdgeCmd(SubDExecutive executive) : base(executive)
        {
            smartConstrain = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_removeEdgesPMO != null)
                    {
                        m_removeEdgesPMO.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new SpinEdgeCmd(SubDExec);
        }

        public override string GetName()
        {
            return CommandLabels.SubDSpinEdge;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwPolyBrep brep = SubDExec.ControlMesh;
            PolyEdgeSelection selection = SubDExec.CurrentSelection as PolyEdgeSelection;
            IwAssert.NotNull(selection);
            IwTArray<IwPolyEdge> selectedEdges = selection.GetSelectedEdges(false);
            // Recorded before the size check, so it runs even when the command then reports an
            // error.
            SetupTweakUndo(selectedEdges);

            // Any count other than two is an error, and the mesh is left unedited.
            if (selectedEdges.Size != 2)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);
            }

            IwPolyEdge selectedEdge = selectedEdges[0];
            // Two CCWPolyEdge steps from the selected edge; getting the selected edge back means
            // those steps loop around to it, and the command stops with an error.
            IwPolyEdge innerEdge = selectedEdge.CCWPolyEdge.CCWPolyEdge;

            if (innerEdge == selectedEdge)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);
            }

            // The same two steps are taken from the Mate.
            IwPolyEdge outerEdge = selectedEdge.Mate.CCWPolyEdge.CCWPolyEdge;

            //remove existing edges
            m_removeEdgesPMO = new IwRemoveEdgesPMO(selectedEdges, true);
            m_removeEdgesPMO.ExecuteCommand(brep);

            //form the new edges
            IwPolyVertex innerEdgeNewStart = innerEdge.StartVertex;
            IwPolyVertex outerEdgeNewStart = outerEdge.StartVertex;

            IwPolyEdge innerEdgePrevious = innerEdge;
            IwPolyEdge outerEdgePrevious = outerEdge;

            IwPolyFace innerLeftFace = innerEdge.PolyFace;
            // Both face arguments are innerEdge.PolyFace as it stands after the removal, and the
            // new edge's normal is taken from that face.
            IwPolyFace outerRightFace = innerEdge.PolyFace;

            m_createEdgePMO = new IwCreatePolyEdgePMO
                (
                innerEdgeNewStart.Point,
                outerEdgeNewStart.Point,
                innerEdgeNewStart,
                outerEdgeNewStart,
                innerEdgePrevious,
                outerEdgePrevious,
                innerLeftFace, outerRightFace, false, false, false, 360d, false, innerLeftFace.GetNormal()
                );
            m_createEdgePMO.ExecuteCommand(brep);

            // The created edge is read back from the operation and becomes the only selected edge.
            IwPolyEdge newEdge = m_createEdgePMO.m_newEdge;
            brep.IDMappersUpdate();
            GeomCommandExecutionResult retVal = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);

            PolyEdgeSelection newEdgeSelections = new PolyEdgeSelection(SubDExec);
            newEdgeSelections.Add(newEdge.UniqueId);
            retVal.NewSelection = newEdgeSelections;


            return retVal;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Creation is undone before removal, the reverse of the order in ExecuteInternal.
            m_createEdgePMO.Undo(SubDExec.ControlMesh);
            m_removeEdgesPMO.Undo(SubDExec.ControlMesh);
            UndoTweakTableEdits();

            return GeomOperationTypes.ForceFullUpdate;
        }

        /// <summary>
        /// Always false, so updating in place is never offered for this command.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            return false;
        }
    }
}
