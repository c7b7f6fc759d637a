using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// A part-history step that stands for another command as an operand of a boolean: the brep it
/// holds comes from that command, and editing it edits that command. The referenced command is the
/// node's input, so it is saved and restored with the graph.
/// </summary>
[Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.booleancommandreferencecmd", 1)]
public sealed class BooleanCommandReferenceCmd : AbstractTopLevelCommand
{
    public BooleanCommandReferenceCmd(GraphNode parent) : base(parent)
    {
    }

    /// <summary>
    /// The first input that is a top-level command (it may be another reference); null once that
    /// command is gone.
    /// </summary>
    public AbstractTopLevelCommand InputCommand
    {
        get
        {
            if (Inputs != null)
            {
                foreach (var input in Inputs)
                {
                    if (input is AbstractTopLevelCommand command)
                        return command;
                }
            }
            return null;
        }
    }

    public override string GetTypeName() => "Boolean Reference";
    public override Uri GetURI() => new("avares://PowerSurfacingStudio/Resources/Brep/Boolean2_24.png");
    protected override GeomCommandExecutionResult ExecuteInternal() => GeomCommandExecutionResult.NoChange;
}
