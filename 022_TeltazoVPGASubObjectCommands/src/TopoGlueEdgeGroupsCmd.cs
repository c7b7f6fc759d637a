/*
 * Glues two groups of selected control-mesh edges together. ExecuteInternal sorts the selected
 * edges into connected groups. It passes group 1 as destination and group 0 as source to a glue
 * operation on the control mesh, then regenerates unique IDs and invalidates cached data.
 * UndoInternal reverses the stored glue operation.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoGlueEdgeGroupsCmd : SubDCommand
    {
        private IwGlueEdgeGroupsPMO m_edgeGroupPMO;
        public TopoGlueEdgeGroupsCmd(SubDExecutive executive) : base(executive)
        {
            smartConstrain = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_edgeGroupPMO != null)
                    {
                        m_edgeGroupPMO.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// The copy holds no glue operation; it gets one only when it executes.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            TopoGlueEdgeGroupsCmd newCmd = new TopoGlueEdgeGroupsCmd(SubDExec);
            return newCmd;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
			//Makes sure we recompute the control mesh normals
			// Make sure to not to recompute the reference geometry when executing this. Setting it to ReferenceGeometrySimulation Status.Invalid and Real Status.
			SubDExec.Invalidate(ValidationTypes.GNodeTemporaryDataValid);
			SubDExec.Invalidate(ValidationTypes.GNodeControlMeshValid);

			GeomCommandExecutionResult ret = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
			PolyEdgeSelection edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
			if (edgeSel != null)
			{
				// Connected edges land in the same group, so two separate selected edge chains
				// give groups 0 and 1; group indices above 1 are never read.
				IwTArray<IwPolyEdge> edges = edgeSel.GetSelectedEdges(false);
				IwTGroups<IwPolyEdge> edgeGroups = new IwTGroups<IwPolyEdge>();
                IwPolyModelerFunctions.GroupEdgesIfConnected(edges, edgeGroups);
                IwTArray<IwPolyEdge> destEdges = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyEdge> srcEdges = new IwTArray<IwPolyEdge>();

				edgeGroups.GetObjectsInGroup(1, destEdges);
                edgeGroups.GetObjectsInGroup(0, srcEdges);
                m_edgeGroupPMO = new IwGlueEdgeGroupsPMO(destEdges, srcEdges);
                m_edgeGroupPMO.ExecuteCommand(SubDExec.ControlMesh);
            }
            // Runs whether or not anything was glued, so IDs are regenerated even when there is no
            // edge selection.
            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
            // XOR takes the selection and control-mesh bits out of GNodeAll, assuming GNodeAll
            // holds them, so every other cached node state is marked invalid here.
            SubDExec.Invalidate(ValidationTypes.GNodeAll
                                                        ^ ValidationTypes.GNodeSelectionValid
                                                        ^ ValidationTypes.GNodeControlMeshValid);
            return ret;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Without an edge selection on execute no glue command was created, so there is
            // nothing to undo.
            if (m_edgeGroupPMO != null)
            {
                m_edgeGroupPMO.Undo(SubDExec.ControlMesh);
            }
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Strings.CommandLabels.GlueEdgeGroups;
        }
    }
}
