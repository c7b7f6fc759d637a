/*
 * Asks the user to confirm, then empties the executive's command stack so earlier steps can no
 * longer be undone, and forces a garbage collection to free what those commands held. The command
 * records nothing to undo, so undoing it leaves the model unchanged.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.collapsecommandstackcommand")]
public class CollapseCommandStackCommand : AbstractSubObjectCommand
{
    public static string GetCommandName() { return "Collapse Command Stack"; }
    public static string GetToolTip() { return "Collapses the command stack, reducing memory usage."; }
    public static Uri GetURI24Resource() { return new Uri("avares://PowerSurfacingStudio/Resources/collapse_32.png"); }
    public static Uri GetURI32Resource() { return new Uri("avares://PowerSurfacingStudio/Resources/collapse_32.png"); }

    public CollapseCommandStackCommand(AbstractExecutive executive) : base(executive) { }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        // The question goes through SketchCommandDiagnostics.Ask under the key ClearSubDHistory,
        // with the dialog call passed as a delegate. A false answer skips every step below and
        // reports no change.
        if (SketchCommandDiagnostics.Ask("ClearSubDHistory", () => GlobalCore.UICallback.DisplayQuestionMessage("Clear History", "Are you sure you would like to clear the command history?")))
        {
            // Saving for rebuild happens before the clear, while the stack's commands still exist.
            AbsExec.SaveInitialStateForRebuild(out bool savedState);
            AbsExec.CommandStack.Clear(true);
            // The current node is reset too, so nothing keeps pointing at a node of the cleared
            // stack.
            AbsExec.CommandStack.CurrentCommandNode = null;
            System.GC.Collect();

            return new GeomCommandExecutionResult(GeomOperationTypes.SelectionChange | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
        }
        
        return new GeomCommandExecutionResult(GeomOperationTypes.None);
    }
    
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        return GeomOperationTypes.None;
    }

    public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd) { }
    public override string GetTypeName() { return GetCommandName(); }
    public override Uri GetURI() { return GetURI32Resource(); }
    public override string GetName()
    {
        return "Collapse Command Stack";
    }
}
