/*
 * Glues two connected groups of selected edges together as one undoable step. ExecuteInternal acts
 * only when the current selection is an edge selection. It splits the selected edges into
 * connected groups, takes group 1 as the edges to glue to and group 0 as the edges to glue from,
 * and runs a glue object on the control mesh that it keeps for undo. With any kind of selection,
 * it then regenerates unique IDs and invalidates the executive before returning.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.topoglueedgegroupscmd", 1)]
    public class TopoGlueEdgeGroupsCmd : SubDCommand
    {
        // persistable member variables

        [PersistedField(1)] private IwGlueEdgeGroupsPMO m_edgeGroupPMO;

        #region Constructors

        public TopoGlueEdgeGroupsCmd(SubDExecutive executive)
            : base(executive)
        {
            smartConstrain = true;
        }

        #endregion Constructors

        #region Method Overrides

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed) // if your memory explicitly allocated then check this way
            {
                if (disposing)
                {
                    m_edgeGroupPMO?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // These run before the selection is checked, so graphics and geometry are marked stale
            // even when no glue takes place.
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);
            SubDExec.Invalidate(ValidationTypes.Geometry);

            GeomCommandExecutionResult returnResult = new GeomCommandExecutionResult((GeomOperationTypes)31);

            // With any other selection type m_edgeGroupPMO stays null, which both Dispose and
            // UndoInternal tolerate.
            if (SubDExec.CurrentSelection is PolyEdgeSelection es)
            {
                IwTArray<IwPolyEdge> selectedEdges = es.GetSelectedEdges();

                IwTGroups<IwPolyEdge> gluableGroups = new IwTGroups<IwPolyEdge>();
                IwPolyModelerFunctions.GroupEdgesIfConnected(selectedEdges, gluableGroups);

                IwTArray<IwPolyEdge> edgesToGlueTo = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> edgesToGlueFrom = new IwTArray<IwPolyEdge>();

                // Only groups 0 and 1 are read. Edges in any further group are not passed to the
                // glue.
                gluableGroups.GetObjectsInGroup(1, edgesToGlueTo);
                gluableGroups.GetObjectsInGroup(0, edgesToGlueFrom);

                m_edgeGroupPMO = new IwGlueEdgeGroupsPMO(edgesToGlueTo, edgesToGlueFrom);
                m_edgeGroupPMO.ExecuteCommand(SubDExec.ControlMesh);
            }
            // This runs on every path, including when no glue took place, and is followed by the
            // wider invalidation.
            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
            SubDExec.Invalidate((ValidationTypes)1572831L);
            return returnResult;
        }

        /// <summary>
        /// Undo reverts the glue when it ran. After a non-edge selection m_edgeGroupPMO is null and nothing is undone.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_edgeGroupPMO?.Undo(SubDExec.ControlMesh);
            return (GeomOperationTypes)15;
        }

        public override string GetName()
        {
            return "Glue Edges";
        }

        #endregion Method Overrides
    }
}
