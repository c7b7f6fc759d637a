#region

using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Properties;

#endregion

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Subobject command that recalculates all normals of a mesh
    /// </summary>
    [Serializable]
    public class TopoRebuildAllNormalsMeshCmd : AbstractSubObjectCommand
    {
        /// <summary>
        /// Holds the operation that recalculated the normals so that undo can reverse it on the
        /// same mesh; it stays null until the command has executed.
        /// </summary>
        private IwRecalculateNormalsMO m_rebuildNormalsCMD;

        #region Ctor/Dtor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executive">executive associated with the command</param>
        public TopoRebuildAllNormalsMeshCmd(AbstractExecutive executive) : base(executive)
        {
            
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The operation object is only released on an explicit dispose, and only when
                // execute has created one.
                if (disposing && m_rebuildNormalsCMD != null)
                {
                    m_rebuildNormalsCMD.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        #endregion

        #region Public Methods (2)

        /// <summary>
        /// Copies this instance
        /// </summary>
        /// <returns>copied instance</returns>
        public override AbstractSubObjectCommand Copy()
        {
            // The copy does not share the recorded normals operation, so it cannot undo the
            // original execution.
            return new TopoRebuildAllNormalsMeshCmd(AbsExec);
        }
        #endregion

        #region Merges

        /// <summary> 
        /// This method contains the actual command implementation. Trigger commands can
        /// call any method which will result in notification of the trigger command.
        /// </summary>        
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // A new operation is created on every execute, and undo depends on this one instance.
            m_rebuildNormalsCMD = new IwRecalculateNormalsMO();
            m_rebuildNormalsCMD.ExecuteCommand(MeshExec.Mesh);            

            var retVal = new GeomCommandExecutionResult(GeomOperationTypes.None);

            // The returned selection is a new face selection on the same mesh and replaces the
            // current one.
            var selection = new MeshFaceSelection(MeshExec);
            retVal.NewSelection = selection;

            return retVal;
        }

        /// <summary>
        /// This method contains the actual undo command implementation. 
        /// </summary>        
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change
                                                           = CommandStack.StackChangeType.MoveBack)
        {
            // This requires that execute ran first, because the field is null until then.
            m_rebuildNormalsCMD.Undo(MeshExec.Mesh);
            return GeomOperationTypes.None;
        }

        /// <summary>
        /// Gets the name of the command
        /// </summary>
        /// <returns>name of command</returns>
        public override string GetName()
        {
            return Resources.Strings.CommandLabels.Hide;
        }

        #endregion
    }
}
