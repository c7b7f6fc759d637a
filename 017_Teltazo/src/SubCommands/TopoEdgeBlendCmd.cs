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
    /// Persisted edge-blend command with no behaviour of its own; everything is inherited from
    /// InteractiveSubDCommand.
    /// </summary>
    [Serializable]
    [PersistedContract(contractName: "psiw.subcommands.topoedgeblendcmd", contractVersion: 1)]
    public class TopoEdgeBlendCmd : InteractiveSubDCommand
    {
        public TopoEdgeBlendCmd(SubDExecutive subd) : base(subd)
        {

        }
    }
}
