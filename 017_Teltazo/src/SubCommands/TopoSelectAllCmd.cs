/*
 * Selects every element of one topology type on the active executive, and records the IDs that
 * were selected before so undo can restore them. The type is fixed on the first execution from the
 * current selection, with faces used when nothing is selected, and it is persisted so later runs
 * select the same type. Static members supply the display name, tooltip and icon, and the instance
 * overrides return them.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.toposelectallcmd", 1)]
public class TopoSelectAllCmd : AbstractSubObjectCommand
{
    /// <summary>
    /// IDs selected just before the last execution; undo adds them back.
    /// </summary>
    [PersistedField(1)]
    private IwTArray<int> undoSelectedIDs;

    /// <summary>
    /// Unknown until the first run. Later runs reuse the stored type rather than the type of
    /// whatever selection is current then.
    /// </summary>
    [PersistedField(2)]
    private TopologyType m_selectionType;

    public static string GetCommandName()
    {
        return "Select All";
    }

    public static string GetToolTip()
    {
        return "Selects all topology elements of the current selection type.";
    }

    public static Uri GetURI24Resource()
    {
        // The 24 and 32 variants return the same image.
        return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_SelectAll_32.png");
    }

    public static Uri GetURI32Resource()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_SelectAll_32.png");
    }

    public TopoSelectAllCmd(AbstractExecutive executive)
        : base(executive)
    {
        m_selectionType = TopologyType.Unknown;
    }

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
            // With no selection, a face selection is created so that there is a type to read
            // below.
            AbsExec.CurrentSelection = AbstractTopologySelection.CreateSelection(AbsExec, TopologyType.Face);
        }

        if (m_selectionType == TopologyType.Unknown)
        {
            m_selectionType = AbsExec.CurrentSelection.SelectionType;
        }

        // Taken from the old selection before it is replaced.
        undoSelectedIDs = AbsExec.CurrentSelection.GetSelectedIds();
        // A new selection of the stored type replaces the current one, so SelectAll works on that
        // type even if the current selection has another type.
        AbsExec.CurrentSelection = AbstractTopologySelection.CreateSelection(AbsExec, m_selectionType);
        AbsExec.CurrentSelection.SelectAll();

        return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly)
        {
            NewSelection = AbsExec.CurrentSelection,
        };
    }

    protected override GeomOperationTypes UndoInternal(
        CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack
    )
    {
        // Undo refills whatever selection object is current, normally the one created by
        // execution, so its type stays m_selectionType.
        var sel = AbsExec.CurrentSelection;
        sel.Clear();

        foreach (var id in undoSelectedIDs)
        {
            sel.Add(id);
        }

        AbsExec.CurrentSelection = sel;

        // Both operands are the same flag.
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
        return "Select All";
    }
}
