/*
 * Flips the orientation of the faces in the current face selection with a flip operation that
 * takes the symmetry plane, and keeps the operation so UndoInternal can revert it. Only FFA and
 * non-topology data are invalidated after the flip.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Command object that flips the faces which are selected for this sub object.
    /// </summary>
    [Serializable()]
    public class FlipFacesCmd : SubDCommand
    {
        /// <summary>
        /// Set by ExecuteInternal. UndoInternal dereferences it, so undo must follow an execute.
        /// </summary>
        private IwFlipFacesPMO m_flipFacesCmd;

        public FlipFacesCmd(SubDExecutive executive) : base(executive) { }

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
                    if (null != m_flipFacesCmd)
                        m_flipFacesCmd.Dispose();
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
            // The faces are read from the selection at execute time, so a copy carries no state.
            return new FlipFacesCmd(this.SubDExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyFace> selectedFaces = null;
            PolyFaceSelection polySelection = SubDExec.CurrentSelection as PolyFaceSelection;
            // A selection that is not face-based trips an assertion, and selectedFaces stays null
            // when it is passed to the flip operation.
            if (null != polySelection)
            {
                selectedFaces = polySelection.GetSelectedFaces();
            }
            else
            {
                IwAssert.Fails();
            }
            m_flipFacesCmd = new IwFlipFacesPMO(selectedFaces, this.SubDExec.SymmetryPlane);
            m_flipFacesCmd.ExecuteCommand(SubDExec.ControlMesh);
            SubDExec.Invalidate(ValidationTypes.FFA);
            SubDExec.Invalidate(ValidationTypes.MeshNonTopology);
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_flipFacesCmd.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.FlipSelectedFaces;
        }
    }
}
