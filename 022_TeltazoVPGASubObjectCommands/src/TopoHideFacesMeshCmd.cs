using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Hides the selected mesh faces and then clears the selection.
    /// </summary>
    [Serializable]
    public class TopoHideFacesMeshCmd : AbstractSubObjectCommand
    {

        private IwHideFacesMO m_hideFacesCMD;
        #region Initialization

        /// <summary>
        /// Constructor
        /// </summary>
        public TopoHideFacesMeshCmd(AbstractExecutive executive) : base(executive) { }

        protected override void Dispose(bool disposing)
        {
            if (disposed == false)
            {
                if (disposing)
                {
                    if (m_hideFacesCMD != null)
                    {
                        m_hideFacesCMD.Dispose();
                    }
                }
                // Base disposal runs only on the first call, so a repeated Dispose does nothing.
                base.Dispose(disposing);
            }
        }
        #endregion





        #region Commands

        /// <summary>
        /// Create a copy of this command that can be run without tampering with the original.  
        /// NOTE: It is imperative that all parameters be copied from the old command to the new one. 
        /// For instance, give an edge set and a number of divisions, an EdgeDivide command must copy both, 
        /// not just the edge set. Check the base command object for a CopyValues method before overriding 
        /// this one to avoid duplicating code and making these copy operations cleaner.
        /// </summary>
        /// <returns>An exact copy of this command.</returns>
        public override AbstractSubObjectCommand Copy()
        {
            // No parameters are stored; the copy acts on whatever is selected when it runs.
            return new TopoHideFacesMeshCmd(AbsExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Ids are passed as returned by the selection, without the index conversion used for
            // quad-wrap levels.
            IwTArray<int> selectedIds = MeshExec.CurrentSelection.GetSelectedIds();
            
            m_hideFacesCMD = new IwHideFacesMO(selectedIds);
            m_hideFacesCMD.ExecuteCommand(MeshExec.Mesh);


            var result = new GeomCommandExecutionResult(GeomOperationTypes.None);
            // An empty new selection replaces the old one, so hidden faces do not stay selected.
            MeshFaceSelection newSelection = new MeshFaceSelection(MeshExec);
   
            result.NewSelection = newSelection;
   
            return result;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Requires ExecuteInternal to have run, since the operation is created there.
            m_hideFacesCMD.Undo(MeshExec.Mesh);

            return GeomOperationTypes.None;
        }

        #endregion
        public override string GetName()
        {
            return CommandLabels.Hide;
        }
    }
}
