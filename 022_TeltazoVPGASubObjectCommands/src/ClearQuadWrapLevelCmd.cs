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
    /// Clears quad-wrap levels on the whole mesh; takes no selection.
    /// </summary>
    [Serializable]
    public class ClearQuadWrapLevelCmd : SubDCommand
    {
        private IwClearQuadWrapLevelMO m_clearQuadWrapLevelCMD;

        #region Initialization

        /// <summary>
        /// Constructor
        /// </summary>
        public ClearQuadWrapLevelCmd(MeshExecutive executive) : base(executive) { }

        protected override void Dispose(bool disposing)
        {
            if(disposed == false)
            {
                if(disposing)
                {
                    if(m_clearQuadWrapLevelCMD != null)
                    {
                        m_clearQuadWrapLevelCMD.Dispose();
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
            // No parameters exist, so a fresh command is an exact copy.
            return new ClearQuadWrapLevelCmd(MeshExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            m_clearQuadWrapLevelCMD = new IwClearQuadWrapLevelMO();
            m_clearQuadWrapLevelCMD.ExecuteCommand(MeshExec.Mesh);

            // Clearing levels can change the whole mesh, so a full update is requested instead of
            // a partial one.
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Requires ExecuteInternal to have run; after restoring levels every flag is reported
            // changed.
            m_clearQuadWrapLevelCMD.Undo(MeshExec.Mesh);

            return GeomOperationTypes.All;
        }
        #endregion
        public override string GetName()
        {
            return CommandLabels.ClearQuadWrapLevels;
        }
    }
}
