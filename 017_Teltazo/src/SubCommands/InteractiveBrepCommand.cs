/*
 * Gives B-rep commands a way to refresh themselves after they become invalid. By default
 * CanUpdateInPlace is false, so UpdateCommandIfInvalid undoes this command and then redoes it. A
 * subclass that returns true from CanUpdateInPlace must also override UpdateInPlace, which would
 * otherwise throw.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    public abstract class InteractiveBrepCommand : BrepCommand
    {
        public InteractiveBrepCommand(BrepExecutive executive) : base(executive)
        {
        }

        protected override bool CanUpdateInPlace()
        {
            return false;
        }

        /// <summary>
        /// Called only when CanUpdateInPlace returns true, and its result is passed to
        /// OnMeshModified.
        /// </summary>
        protected virtual GeomOperationTypes UpdateInPlace()
        {
            throw new NotSupportedException();
        }

        public override void UpdateCommandIfInvalid()
        {
            if (CanUpdateInPlace())
            {
                var modified = UpdateInPlace();
                Executive.OnMeshModified(modified);
            }
            else
            {
                // Undo must come before Redo so the command runs again on the state from before
                // its first run.
                Executive.Undo(CommandStack.StackChangeType.MoveBack);
                Executive.Redo(CommandStack.StackChangeType.MoveForward);
            }
        }
    }
}
