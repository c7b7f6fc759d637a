/*
 * Inverts the current selection in place by toggling each visible element ID, and records the
 * prior IDs so undo can rebuild the earlier selection. Execution needs an existing selection,
 * because that selection's type decides which elements get toggled. With no selection it throws.
 * Static members give the display name, tooltip and icon.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.toposelectinvertcmd", 1)]
public class TopoSelectInvertCmd : AbstractSubObjectCommand
{
    /// <summary>
    /// IDs selected before inverting; undo clears the selection and adds these back.
    /// </summary>
    [PersistedField(1)]
    private IwTArray<int> undoSelectedIDs;

    public static string GetCommandName()
    {
        return "Invert Selection";
    }

    public static string GetToolTip()
    {
        return "Inverts the current selection.";
    }

    public static Uri GetURI24Resource()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/SubD/A_InvertSel_32.png");
    }

    public static Uri GetURI32Resource()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/SubD/A_InvertSel_32.png");
    }

    public TopoSelectInvertCmd(AbstractExecutive executive)
        : base(executive) { }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing && undoSelectedIDs != null)
                undoSelectedIDs.Dispose();

            base.Dispose(disposing);
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        if (AbsExec.CurrentSelection == null)
        {
            throw new InvalidSubdCommandException<TopoSelectInvertCmd>(
                "Cannot invert an empty selection because a selection type has to be defined"
            );
        }

        // Get the ids of the previously selected prior to toggling
        undoSelectedIDs = AbsExec.CurrentSelection.GetSelectedIds();
        undoSelectedIDs.CreateHashSet();

        // IDs run from 1 to GetMaxUniqueId inclusive. For example, with a maximum of 5, IDs 2 and
        // 4 selected and nothing hidden, the selection becomes 1, 3 and 5.
        for (var index = 1; index <= AbsExec.CurrentSelection.GetMaxUniqueId(); index++)
        {
            // Indices should never be nonexistent 1-indexed
            if (!AbsExec.CurrentSelection.IsSubObjectHidden(index))
            {
                // Hidden elements are skipped, so a hidden element keeps its selected state and a
                // hidden unselected one is not picked up.
                AbsExec.CurrentSelection.ToggleIndex(index);
            }
        }

        // No NewSelection is set, because the current selection object was changed in place.
        return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly);
    }

    protected override GeomOperationTypes UndoInternal(
        CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack
    )
    {
        if (AbsExec.CurrentSelection == null)
        {
            // There is nothing to restore into if no selection exists at undo time.
            return GeomOperationTypes.None;
        }

        var sel = AbsExec.CurrentSelection;
        // Clearing first makes the result exactly the recorded IDs, whatever the inversion
        // produced.
        sel.Clear();

        foreach (var id in undoSelectedIDs)
        {
            sel.Add(id);
        }

        AbsExec.CurrentSelection = sel;

        return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.GraphicalChangeOnly;
    }

    public override string GetTypeName()
    {
        return GetCommandName();
    }

    public override Uri GetURI()
    {
        return GetURI32Resource();
    }

    public override string GetName()
    {
        return "Invert Selection";
    }
}
