using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Unhides the currently selected mesh faces, keeping the operation so it can be undone.
    /// </summary>
    [Serializable]
    public class TopoUnHideMeshFacesCmd : SubDCommand
    {

        private IwUnHideFacesMO m_unHideFacesCMD;

        #region Initialization

        /// <summary>
        /// Constructor
        /// </summary>
        public TopoUnHideMeshFacesCmd(MeshExecutive executive) : base(executive) { }

        protected override void Dispose(bool disposing)
        {
            if(disposed == false)
            {
                if(disposing)
                {
                    if(m_unHideFacesCMD != null)
                    {
                        m_unHideFacesCMD.Dispose();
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
            return new TopoUnHideMeshFacesCmd(MeshExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Ids are passed as returned by the selection, without conversion to indices.
            IwTArray<int> selectedIds = MeshExec.CurrentSelection.GetSelectedIds();

            m_unHideFacesCMD = new IwUnHideFacesMO(selectedIds);
            m_unHideFacesCMD.ExecuteCommand(MeshExec.Mesh);


            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Requires ExecuteInternal to have run, since the operation is created there.
            m_unHideFacesCMD.Undo(MeshExec.Mesh);

            return GeomOperationTypes.None;
        }
        #endregion
        public override string GetName()
        {
            return CommandLabels.UnhideSelected;
        }
    }
}
