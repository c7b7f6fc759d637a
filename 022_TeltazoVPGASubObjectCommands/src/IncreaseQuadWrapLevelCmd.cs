using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.QuadWrapNet;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Raises the quad-wrap level on the selected faces and then clears the selection.
    /// </summary>
    [Serializable]
    public class IncreaseQuadWrapLevelCmd : AbstractSubObjectCommand
    {

        private IwIncreaseQuadWrapLevelMO m_increaseQuadWrapOnFacesCMD;

        #region Initialization

        /// <summary>
        /// Constructor
        /// </summary>
        public IncreaseQuadWrapLevelCmd(AbstractExecutive executive) : base(executive) { }

        protected override void Dispose(bool disposing)
        {
            if (disposed == false)
            {
                if (disposing)
                {
                    if (m_increaseQuadWrapOnFacesCMD != null)
                    {
                        m_increaseQuadWrapOnFacesCMD.Dispose();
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
            // Built on AbsExec, but ExecuteInternal reads MeshExec, so the executive must also
            // provide a mesh.
            return new IncreaseQuadWrapLevelCmd(AbsExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<int> selectedIds = MeshExec.CurrentSelection.GetSelectedIds();
            // Selected ids are one-based face ids and are shifted to zero-based indices before
            // use, e.g. 5 becomes 4. This edits the returned array in place.
            MeshComandHelpers.ConvertFaceIDToIndex(selectedIds);

            m_increaseQuadWrapOnFacesCMD = new IwIncreaseQuadWrapLevelMO(selectedIds);
            m_increaseQuadWrapOnFacesCMD.ExecuteCommand(MeshExec.Mesh);


            var result = new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly);
            // An empty new selection replaces the old one, whose faces may no longer match the
            // mesh.
            MeshFaceSelection newSelection = new MeshFaceSelection(MeshExec);

            result.NewSelection = newSelection;

            return result;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Requires ExecuteInternal to have run, since the operation is created there.
            m_increaseQuadWrapOnFacesCMD.Undo(MeshExec.Mesh);

            return GeomOperationTypes.GraphicalChangeOnly;
        }
        #endregion
        public override string GetName()
        {
            return CommandLabels.IncreaesQuadWrapLevels;
        }
    }
}
