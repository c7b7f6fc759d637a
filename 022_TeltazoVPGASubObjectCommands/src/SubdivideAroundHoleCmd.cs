using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class SubdivideAroundHoleCmd : SubDCommand
    {
        private SubdivideAroundHolePMO m_subdivideAroundHolePMO;

        public SubdivideAroundHoleCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_subdivideAroundHolePMO != null)
                        m_subdivideAroundHolePMO.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new SubdivideAroundHoleCmd(SubDExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyEdge> boundaryEdges = null;

            if (SubDExec.CurrentSelection is PolyEdgeSelection)
            {
                // we assume that each edge that was picked (for the PolyEdgeSelection)
                // is on the boundary of a hole.  Since the PolyHole is defined by a set
                // of boundary edges we need to see if the user carefully selected those edges
                // or used other things like loop select and stuff like this.

                boundaryEdges = SubDExec.CurrentSelection.GetEdgesSurroundingSelection();
            }
            else
            {
                // these are the quad and poly vertex selections where the user
                // selected all the corners of the polys of the hole(s).
                boundaryEdges = SubDExec.CurrentSelection.GetPolyEdges();
            }

            // here we keep the lamina edges received from the selection together
            // with the complete hole loops they belong to
            IwTArray<IwPolyEdge> uniqueEdgesFromSelection = new IwTArray<IwPolyEdge>();

            // here we skip the non-lamina edges of the selection
            // and walk around each lamina edge to find its complete loop

            // Extract all boundary edges of the control mesh
            foreach (IwPolyEdge ppEdge in boundaryEdges)
            {
                // Non-lamina edges are skipped; only open boundary edges can lead to a hole loop.
                if (ppEdge.IsLamina())
                {
                    // AddUnique keeps edges unique when several selected edges lie on the same
                    // loop.
                    uniqueEdgesFromSelection.AddUnique(ppEdge);   

                    IwTArray<IwPolyEdge> allBoundaryEdges = new IwTArray<IwPolyEdge>();
                    // All lamina edges of the mesh are collected again for each selected lamina
                    // edge.
                    SubDExec.ControlMesh.GetLaminaEdges(allBoundaryEdges);

                    IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();

                    IwPolyBrep.FindLaminaLoop(allBoundaryEdges, ppEdge, loopEdges, true);

                    foreach (IwPolyEdge ppEdge2 in loopEdges)
                    {
                        uniqueEdgesFromSelection.AddUnique(ppEdge2);
                    }
                }
            }

            // With an empty edge list this still creates and runs the operation, so undo has
            // something to restore.
            m_subdivideAroundHolePMO = new SubdivideAroundHolePMO(uniqueEdgesFromSelection);
            m_subdivideAroundHolePMO.ExecuteCommand(SubDExec.ControlMesh);
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_subdivideAroundHolePMO != null)
                m_subdivideAroundHolePMO.Undo(SubDExec.ControlMesh);

            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.SubdivideAroundHole;
        }
    }
}
