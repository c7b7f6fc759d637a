using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Diagnostics.Metrics;
using System.Dynamic;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Persisted edge-blend command with no behaviour of its own: executing and undoing it change
    /// nothing; the rest is inherited from InteractiveSubDCommand.
    /// </summary>
    [Serializable]
    [PersistedContract(id: "psiw.subcommands.topoedgeblendcmd", version: 1)]
    public class TopoEdgeBlendCmd : InteractiveSubDCommand
    {
        public TopoEdgeBlendCmd(SubDExecutive subd) : base(subd)
        {

        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            return GeomOperationTypes.None;
        }
    }
}
