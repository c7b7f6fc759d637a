/*
 * Base for brep commands that can be re-applied after their inputs change. Update either patches
 * the result in place and passes the returned flags to the executive's OnMeshModified, or falls
 * back to moving the command stack back and then forward.
 */
using Teltazo.BrepModeler;
using Teltazo.SolidsApplications;
using Teltazo.VPGASubObjectCommands;
using System;

namespace Teltazo.BrepModeler
{
    [Serializable]
    public abstract class InteractiveBrepCommand : BrepCommand
    {
        public InteractiveBrepCommand(BrepExecutive executive)
            : base(executive)
        {
        }

        /// <summary>
        /// In-place updating is off unless a subclass overrides this. A subclass that returns true
        /// must also override UpdateInPlace, because the base version throws
        /// NotImplementedException.
        /// </summary>
        protected virtual bool CanUpdateInPlace()
        {
            return false;
        }

        protected virtual GeomOperationTypes UpdateInPlace()
        {
            throw new NotImplementedException();
        }

        public void Update()
        {
            if (CanUpdateInPlace())
            {
                // call virtual update in place function to handle the actual update
                var opTypes = UpdateInPlace();
                Executive.OnMeshModified(opTypes);
            }
            else
            {
                // just undo and redo this operation
                Executive.Undo(CommandStack.StackChangeType.MoveBack);
                Executive.Redo(CommandStack.StackChangeType.MoveForward);
            }
        }
    }
}
