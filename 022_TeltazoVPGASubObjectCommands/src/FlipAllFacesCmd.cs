/*
 * Flips the orientation of every face of the control mesh through one flip operation that takes
 * the symmetry plane, and keeps that operation for undo. When an isolated control mesh exists, it
 * also toggles the executive's IsolatedControlMeshNeedsFlipAllFaces flag on execute and toggles it
 * back on undo. Without an isolated mesh, execute clears the flag. Only FFA and non-topology data
 * are invalidated afterwards.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Command object that flips all faces of this sub object.
    /// </summary>
    [Serializable()]
    public class FlipAllFacesCmd : SubDCommand
    {
        /// <summary>
        /// Created by ExecuteInternal. UndoInternal dereferences it, so undo must follow an
        /// execute.
        /// </summary>
        private IwFlipFacesPMO m_flipAllFacesCmd;

        public FlipAllFacesCmd(SubDExecutive executive) : base(executive) { }

        /// <summary>
        /// Dispose of member objects.
        /// </summary>
        /// <param name="disposing">True if called by Dispose().</param>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (null != m_flipAllFacesCmd)
                        m_flipAllFacesCmd.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Copy operation required by the <see cref="GeomCommand"/> base class.
        /// </summary>
        /// <returns>A copy of the current command.</returns>
        public override AbstractSubObjectCommand Copy()
        {
            // The command has no input data, so a copy needs only the executive.
            return new FlipAllFacesCmd(this.SubDExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (null != this.SubDExec.IsolatedControlMesh)
            {
                // Toggling instead of setting means two executes in a row leave the flag where it
                // started.
                this.SubDExec.IsolatedControlMeshNeedsFlipAllFaces = !this.SubDExec.IsolatedControlMeshNeedsFlipAllFaces;
            }
            else
            {
                this.SubDExec.IsolatedControlMeshNeedsFlipAllFaces = false;
            }
            var allFaces = SubDExec.ControlMesh.GetPolyFaces();

            m_flipAllFacesCmd = new IwFlipFacesPMO(allFaces, this.SubDExec.SymmetryPlane);
            m_flipAllFacesCmd.ExecuteCommand(SubDExec.ControlMesh);
            SubDExec.Invalidate(ValidationTypes.FFA);
            SubDExec.Invalidate(ValidationTypes.MeshNonTopology);
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverts the faces, then toggles the flag back. A flag that execute cleared when
            // there was no isolated mesh stays cleared.
            m_flipAllFacesCmd.Undo(SubDExec.ControlMesh);
            if (null != this.SubDExec.IsolatedControlMesh)
            {
                this.SubDExec.IsolatedControlMeshNeedsFlipAllFaces = !this.SubDExec.IsolatedControlMeshNeedsFlipAllFaces;
            }
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.FlipAllFaces;
        }
    }
}
