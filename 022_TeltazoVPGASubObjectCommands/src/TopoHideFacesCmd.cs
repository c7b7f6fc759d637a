/*
 * Hides the faces that the current selection touches on the SubD control mesh, doing the work
 * through an IwHideFacesPMO that both applies and reverts the change. ExecuteInternal creates and
 * runs that operation and returns a cleared face selection; UndoInternal calls Undo on the same
 * instance, so undo only works after this command object has executed.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoHideFacesCmd : SubDCommand
    {
        /// <summary>
        /// Set on each execute and kept so that undo and disposal act on the operation that was
        /// actually run.
        /// </summary>
        private IwHideFacesPMO m_hideFacesCMD;

        public TopoHideFacesCmd(SubDExecutive executive) : base(executive)
        {
        }

        /// <summary>
        /// The disposed check makes a second call do nothing, and the held operation is only
        /// disposed when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing && this.m_hideFacesCMD != null)
                {
                    //Dispose CMD here
                    this.m_hideFacesCMD.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// The copy shares the executive but has no hide operation yet, so it must execute before
        /// it can be undone.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            return new TopoHideFacesCmd(this.SubDExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The faces come from the selection through GetFacesAdjacentToSelection, not from the
            // selected IDs directly.
            IwTArray<IwPolyFace> facesSelection = this.SubDExec.CurrentSelection.GetFacesAdjacentToSelection();
            this.m_hideFacesCMD = new IwHideFacesPMO(facesSelection);
            //call execute on instance
            this.m_hideFacesCMD.ExecuteCommand(this.SubDExec.ControlMesh);
            var newResult = new GeomCommandExecutionResult(GeomOperationTypes.None);
            PolyFaceSelection result = new PolyFaceSelection(SubDExec, 0); //Need to clear current selection
            newResult.NewSelection = result;
            // The cleared selection in newResult is returned so hidden faces are no longer selected.
            return newResult;
        }

        /// <summary>
        /// Relies on m_hideFacesCMD from ExecuteInternal and reports None, as execute does.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            this.m_hideFacesCMD.Undo(this.SubDExec.ControlMesh);
            return GeomOperationTypes.None;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.Hide;
        }
    }
}
