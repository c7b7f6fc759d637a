/*
 * Shows the hidden faces that GetFacesAdjacentToSelection returns for the current selection,
 * through an IwUnHideFacesPMO that is run on the control mesh. Execute returns a cleared face
 * selection, and undo reverts that same operation instance.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoUnHideFacesCmd : SubDCommand
    {
        /// <summary>
        /// Set on each execute; undo depends on it.
        /// </summary>
        private IwUnHideFacesPMO m_unHideFacesCMD;

        public TopoUnHideFacesCmd(SubDExecutive executive) : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing && this.m_unHideFacesCMD != null)
                {
                    //Dispose CMD here
                    this.m_unHideFacesCMD.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new TopoUnHideFacesCmd(this.SubDExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The face list comes from the selection's adjacency query rather than from the
            // selected IDs.
            IwTArray<IwPolyFace> facesSelection = this.SubDExec.CurrentSelection.GetFacesAdjacentToSelection();
            this.m_unHideFacesCMD = new IwUnHideFacesPMO(facesSelection);
            //call execute on instance
            this.m_unHideFacesCMD.ExecuteCommand(this.SubDExec.ControlMesh);
            var newResult = new GeomCommandExecutionResult(GeomOperationTypes.None);
            PolyFaceSelection result = new PolyFaceSelection(SubDExec, 0); //Need to clear current selection
            newResult.NewSelection = result;
            return newResult;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Needs m_unHideFacesCMD from ExecuteInternal and reports None, matching execute.
            this.m_unHideFacesCMD.Undo(this.SubDExec.ControlMesh);
            return GeomOperationTypes.None;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.UnhideSelected;
        }
    }
}
