/*
 * Unsews the selection on whichever executives are present: the SubD path passes the edges
 * surrounding the selection to IwUnSewSubsetPMO on the control mesh, and the mesh path passes the
 * selected face IDs to IwUnsewSubsetMO on the mesh. Both paths run if both executives are
 * non-null. Undo reverts each operation that was created.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoUnSewSelectedCmd : SubDCommand
    {
        /// <summary>
        /// Set only when the SubD path runs.
        /// </summary>
        private IwUnSewSubsetPMO m_unSewCMD;
        /// <summary>
        /// Set only when the mesh path runs.
        /// </summary>
        private IwUnsewSubsetMO m_unSewMesh;

        public TopoUnSewSelectedCmd(SubDExecutive executive) : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Each operation is checked on its own, since either path may not have run.
                if (disposing)
                {
                    if (this.m_unSewCMD != null)
                    {
                        //Dispose CMD here
                        this.m_unSewCMD.Dispose();
                    }
                    if (this.m_unSewMesh != null)
                    {
                        //Dispose CMD here
                        this.m_unSewMesh.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new TopoUnSewSelectedCmd(this.SubDExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (SubDExec != null)
            {
                this.SubDExec.Invalidate(ValidationTypes.VertexNormalMap);
                this.SubDExec.Invalidate(ValidationTypes.FaceNormalMap);
                // The SubD path works from the boundary edges of the selection.
                var selectedEdges = this.SubDExec.CurrentSelection.GetEdgesSurroundingSelection();
                this.m_unSewCMD = new IwUnSewSubsetPMO(selectedEdges);
                //call execute on instance
                this.m_unSewCMD.ExecuteCommand(this.SubDExec.ControlMesh);
            }
            if (MeshExec != null)
            {
                this.MeshExec.Invalidate(ValidationTypes.VertexNormalMap);
                this.MeshExec.Invalidate(ValidationTypes.FaceNormalMap);
                // The mesh path hands over face IDs directly rather than edges.
                IwTArray<int> selectedFaceIDs = this.MeshExec.CurrentSelection.GetSelectedIds();
                this.m_unSewMesh = new IwUnsewSubsetMO(selectedFaceIDs);
                this.m_unSewMesh.ExecuteCommand(this.MeshExec.Mesh);
            }
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The null checks let undo cope with a path that never ran.
            if (this.m_unSewCMD != null)
            {
                this.m_unSewCMD.Undo(this.SubDExec.ControlMesh);
            }
            if (this.m_unSewMesh != null)
            {
                this.m_unSewMesh.Undo(this.MeshExec.Mesh);
            }
            return GeomOperationTypes.ForceFullUpdate;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.Unsew;
        }
    }
}
