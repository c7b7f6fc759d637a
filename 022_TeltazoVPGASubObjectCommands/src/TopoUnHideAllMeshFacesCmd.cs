using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Unhides every hidden face of the mesh; takes no selection.
    /// </summary>
    [Serializable]
    public class TopoUnHideAllMeshFacesCmd : SubDCommand
    {

        private IwUnHideAllFacesMO m_unHideAllFacesCMD;

        #region Initialization

        /// <summary>
        /// Constructor
        /// </summary>
        public TopoUnHideAllMeshFacesCmd(MeshExecutive executive) : base(executive) { }

        protected override void Dispose(bool disposing)
        {
            if(disposed == false)
            {
                if(disposing)
                {
                    if(m_unHideAllFacesCMD != null)
                    {
                        m_unHideAllFacesCMD.Dispose();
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
            return new TopoUnHideAllMeshFacesCmd(MeshExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {

            m_unHideAllFacesCMD = new IwUnHideAllFacesMO();
            m_unHideAllFacesCMD.ExecuteCommand(MeshExec.Mesh);


            // Every face may become visible, so a full update is requested.
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Requires ExecuteInternal to have run; every flag is reported changed after hiding
            // faces again.
            m_unHideAllFacesCMD.Undo(MeshExec.Mesh);

            return GeomOperationTypes.All;
        }
        #endregion
        public override string GetName()
        {
            return CommandLabels.Unhide;
        }
    }
}
