/*
 * Defines a serializable, persisted top-level command that does no geometric work of its own.
 * Evaluate is empty, and executing the command only returns a result whose flags request a forced
 * full update, a selection change and SubD handling.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;


using Teltazo.SolidsSharp.Core.Persistence;


namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.rollbackcommand", 1)]
    public class RollbackCommand : AbstractTopLevelCommand
    {
        #region Construction and Destruction
        public RollbackCommand(GraphNode parent)
            : base(parent)
        {
        }
        #endregion Construction and Destruction
      
        #region Implementation of virtual methods
        public override string GetTypeName()
        {
            return "Rollback Command";
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The operation flags are combined with bitwise OR, so the single result carries every
            // requested update at once.
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.SelectionChange | GeomOperationTypes.SubD | GeomOperationTypes.None);
        }
        /// <summary>
        /// This is supposed to be a placeholder command
        /// so we don't need to do anything heavy.
        /// </summary>
        public override void Evaluate()
        {
        }

        #endregion Implementation of virtual methods
    }
}
