/*
 * Writes the current PolyBrep to the undo stream without changing it. Undo reloads the PolyBrep
 * from that stream, so undoing this operation returns the PolyBrep to its state at execution.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.iwsavepolybrepintoundostreampmo", 1)]
    [Serializable]
    public class IwSavePolyBrepIntoUNDOStreamPMO : IwPolyModelingOperation
    {
        public IwSavePolyBrepIntoUNDOStreamPMO() : base()
        {
        }
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            // Undo recording is left as it was, since no edit follows the snapshot here.
            WritePolyBrepToUndoStream(polyBrep);
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            return UpdatePolyBrepFromUndoStream(polyBrep);
        }
    }
}
