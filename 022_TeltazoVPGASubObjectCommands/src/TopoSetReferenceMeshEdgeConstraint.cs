using System;
using System.Collections.Generic;

using Teltazo.VPGAGraphManager;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Model;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Command that constrains the selected vertices to open edges of the reference mesh and snaps
    /// them onto those edges.
    /// </summary>
    [Serializable]
    public class TopoSetReferenceMeshEdgeConstraint : SubDCommand
    {
        private IwConstraintToOpenMeshEdgePMO m_setConstraintMeshEdgeCMD;

        private IwMoveVerticesPMO m_moveVertsPMO;

        public TopoSetReferenceMeshEdgeConstraint(SubDExecutive executive)
            : base(executive)
        { }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_setConstraintMeshEdgeCMD != null)
                    {
                        m_setConstraintMeshEdgeCMD.Dispose();
                    }

                    if (m_moveVertsPMO != null)
                    {
                        m_moveVertsPMO.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new TopoSetReferenceMeshEdgeConstraint(SubDExec);
        }

        /// <summary>
        /// Same zero-move pattern as the reference snap, except the vertices snap to open mesh
        /// edges. Vertices must have distinct edge lists, because Dictionary.Add throws on a
        /// duplicate key.
        /// </summary>
        public static void SnapVerticesToOpenMeshEdge(IwTArray<IwPolyVertex> vertices, SubDExecutive inputSubDExec, out IwMoveVerticesPMO newMoveVertPMO)
        {
            // iterate over vertices to form a dictionary using the edge list as the key and a disp of zero as the disp;
            // as much as we would like to use a simple array here, the constructor for the PMO wants a dictionary
            var edgeListDispDict = new Dictionary<IwPolyEdge, IwVector3d>();
            for (int i = 0; i < vertices.Size; i++)
            {
                var vertex = vertices[i];
                if (vertex.EdgeList == null)
                {
                    continue;
                }
                edgeListDispDict.Add(vertex.EdgeList, new IwVector3d(0, 0, 0));
            }

            // create and apply a "no displacement" move, which will reveal a non-constrained vertex to be snapped to its nearest point on an open mesh edge;
            // apply vertex movement on all the meshes in the control mesh
            newMoveVertPMO = new IwMoveVerticesPMO(edgeListDispDict, false);
            newMoveVertPMO.ExecuteCommand(inputSubDExec.ControlMesh);

            // snap vertices to an open mesh edge
            inputSubDExec.SnapVerticesToOpenMeshEdges(edgeListDispDict);
        }


        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // invalidate both model and render graphs before command execution
            SubDExec.Invalidate(ValidationTypes.Model);
            SubDExec.Invalidate(ValidationTypes.Render);

            // Read before the constraint operation runs, so the snap decision uses the state from
            // before this command changed anything.
            var isConstrainedToReferenceGeometry = SubDExec.IsConstrainedToReferenceGeometry;

            var currSelVertices = SubDExec.CurrentSelection.GetPolyVertices();

            // Without reference geometry no edge constraint is set, but the snap below may still
            // run; the two steps are decided independently.
            if (SubDExec.ReferenceGeometry != null)
            {
                m_setConstraintMeshEdgeCMD = new IwConstraintToOpenMeshEdgePMO(currSelVertices);
                m_setConstraintMeshEdgeCMD.ExecuteCommand(SubDExec.ControlMesh);
            }
            if (isConstrainedToReferenceGeometry)
            {
                IwMoveVerticesPMO pmo;
                SnapVerticesToOpenMeshEdge(currSelVertices, SubDExec, out pmo);
                m_moveVertsPMO = pmo;
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);

        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The move is undone before the edge constraint, which reverses the order of
            // execution.
            if (m_moveVertsPMO != null)
            {
                m_moveVertsPMO.Undo(SubDExec.ControlMesh);
            }

            // Either field may be null when its step was skipped during execution, so each one is
            // checked on its own.
            if (m_setConstraintMeshEdgeCMD != null)
            {
                m_setConstraintMeshEdgeCMD.Undo(SubDExec.ControlMesh);
            }

            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.ToMeshEdge;
        }
    }
}
