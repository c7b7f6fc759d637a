/*
 * Subdivides the control mesh around holes reached from the current selection, as an undoable
 * command. ExecuteInternal takes starting edges from the selection, keeps only the lamina edges,
 * and widens each one to its full lamina loop. It passes the combined list without duplicates to a
 * SubdivideAroundHolePMO, which edits the control mesh. The same PMO instance is kept in a
 * persisted field so that UndoInternal can reverse it and Dispose can release it.
 */
using System;
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable][PersistedContract("psiw.subcommands.subdividearoundholecmd", 1)]
    public class SubdivideAroundHoleCmd : SubDCommand
    {
        /// <summary>
        /// Created by ExecuteInternal; null until then, which is why UndoInternal and Dispose check
        /// it.
        /// </summary>
        [PersistedField(1)]
        private SubdivideAroundHolePMO? m_subdivideAroundHolePMO=null;
        public SubdivideAroundHoleCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if( m_subdivideAroundHolePMO!=null)
                        m_subdivideAroundHolePMO.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyEdge> startEdges = null;

            // With an edge selection, the boundary of the selected region is used rather than the
            // selected edges; any other selection type supplies its own edges.
            if(SubDExec.CurrentSelection is PolyEdgeSelection edgeSelection)  
                startEdges= SubDExec.CurrentSelection.GetEdgesSurroundingSelection();
            else
                startEdges = SubDExec.CurrentSelection.GetPolyEdges();

            IwTArray<IwPolyEdge> allEdges= new IwTArray<IwPolyEdge>();
            foreach(var edge in startEdges)
            {
                // Non-lamina edges are skipped, so if none of the starting edges is lamina, the
                // PMO receives an empty list.
                if(edge.IsLamina())
                {
                    allEdges.AddUnique(edge);
                    // Add all the other edges in the loop
                    IwTArray<IwPolyEdge> edgesLaminaAll = new IwTArray<IwPolyEdge>();
                    SubDExec.ControlMesh.GetLaminaEdges(edgesLaminaAll);
                    IwTArray<IwPolyEdge> closedLoopEdges = new IwTArray<IwPolyEdge>();
                    // Close lamina from the closest edge.
                    IwPolyBrep.FindLaminaLoop(edgesLaminaAll, edge,
                        closedLoopEdges, true);
                    // AddUnique stops a loop from being added twice; for example, two selected
                    // edges on the same hole add that hole's loop only once.
                    foreach (var e in closedLoopEdges)
                        allEdges.AddUnique(e);
                }
            }


            m_subdivideAroundHolePMO = new SubdivideAroundHolePMO(allEdges);
            m_subdivideAroundHolePMO.ExecuteCommand(SubDExec.ControlMesh);

            return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Geometry |
                GeomOperationTypes.Topology);
        }

        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            if (m_subdivideAroundHolePMO != null)
            {
                m_subdivideAroundHolePMO.Undo(SubDExec.ControlMesh);
            }

            return GeomOperationTypes.Topology | GeomOperationTypes.Geometry |
                GeomOperationTypes.Topology;
        }

        public override string GetName()
        {
            return "Subdivide Around Hole";
        }
    }
}
