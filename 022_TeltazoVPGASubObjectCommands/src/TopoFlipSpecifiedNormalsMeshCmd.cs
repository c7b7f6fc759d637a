using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Flips normals only on the selected faces, then clears the selection.
    /// </summary>
    [Serializable]
    public class TopoFlipSpecifiedNormalsMeshCmd : AbstractSubObjectCommand
    {

        private IwFlipSpecifiedNormalsMO m_flipSpecifiedNormalsCMD;
        #region Initialization

        /// <summary>
        /// Constructor
        /// </summary>
        public TopoFlipSpecifiedNormalsMeshCmd(AbstractExecutive executive) : base(executive) { }

        protected override void Dispose(bool disposing)
        {
            if (disposed == false)
            {
                if (disposing)
                {
                    if (m_flipSpecifiedNormalsCMD != null)
                    {
                        m_flipSpecifiedNormalsCMD.Dispose();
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
            // No parameters are stored; the copy flips whatever is selected when it runs.
            return new TopoFlipSpecifiedNormalsMeshCmd(AbsExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Ids are passed as returned by the selection, without conversion to indices.
            IwTArray<int> selections = MeshExec.CurrentSelection.GetSelectedIds();
            m_flipSpecifiedNormalsCMD = new IwFlipSpecifiedNormalsMO(selections);
            m_flipSpecifiedNormalsCMD.ExecuteCommand(MeshExec.Mesh);

            var result = new GeomCommandExecutionResult(GeomOperationTypes.None);
            // An empty new selection replaces the current one after flipping.
            MeshFaceSelection newSelection = new MeshFaceSelection(MeshExec);

            result.NewSelection = newSelection;

            return result;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Requires ExecuteInternal to have run, since the operation is created there.
            m_flipSpecifiedNormalsCMD.Undo(MeshExec.Mesh);

            return GeomOperationTypes.None;
        }

        #endregion
        public override string GetName()
        {
            return CommandLabels.Hide;
        }
    }
}
