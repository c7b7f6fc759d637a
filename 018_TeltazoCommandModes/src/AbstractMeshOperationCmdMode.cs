/*
 * Generic base for command modes that edit a mesh command, with CMDTYPE being the type the current
 * command is cast to. BeginMode shows the accept and cancel buttons, hides the nodes below the
 * command in the command stack, shows either the computed mesh or the original one, and reapplies
 * any external selection to the original brep. EndMode clears the toolbar, the property grid and
 * the original mesh's selection. It then either cancels, by cancelling edits on an existing
 * command or disposing a new one, or accepts, by executing a non-preview command, restoring the
 * stack and notifying downstream nodes.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Avalonia.Input;

namespace Teltazo.CommandModes;

public abstract class AbstractMeshOperationCmdMode<CMDTYPE> : AbstractTopLevelCommandMode where CMDTYPE : MeshContainerCmd
{
    public VPGAMeshObject MeshObject => MeshCommand.MeshObject;

    public CMDTYPE MeshCommand
    {
        // The cast gives null when the current command is not a CMDTYPE, so MeshObject and every
        // MeshCommand access below depend on it succeeding.
        get { return CurrentCommand as CMDTYPE; }
        set { CurrentCommand = value; }
    }

    public AbstractMeshOperationCmdMode(MeshContainerCmd command)
        : base(command)
    {
    }

    public override void PauseMode()
    {
        IwAssert.Message("Pause Mode");
    }

    public override void BeginMode(GraphNode cmd)
    {
        base.BeginMode(cmd);
        GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(acceptButtonOn: true, cancelButtonOn: true);
        if (MeshCommand == null)
        {
            IwAssert.Fails();
        }

        MeshCommand.TurnOffBelowMeInCommandStack(true);
        // In preview the result mesh is shown opaque and the original mesh and its parent are
        // hidden; otherwise the original stays visible and the result is hidden.
        if (PreviewCommand)
        {
            MeshCommand.MeshObject.IsNodeVisible = true;
            MeshCommand.MeshObject.UseTransparency = false;
            MeshCommand.OriginalMeshObject.IsNodeVisible = false;
            MeshCommand.OriginalMeshObject.Parent.IsNodeVisible = false;
            MeshCommand.IsNodeVisible = false;
        }
        else
        {
            MeshCommand.IsNodeVisible = false;
            MeshCommand.MeshObject.IsNodeVisible = false;
            MeshCommand.OriginalMeshObject.IsNodeVisible = true;
            MeshCommand.OriginalMeshObject.Parent.IsNodeVisible = true;
        }

        MeshCommand.DisableCommandUpdateMethod = true;
        // Reselects, on the original brep, each group of the selection the command was built from.
        if (MeshCommand.ExternalSelection != null)
        {
            foreach (IwSelectionGroup selectionGroup in MeshCommand.ExternalSelection.SelectionGroups)
            {
                MeshCommand.OriginalBrepObject.SelectSubObjectsUsingSelectionGroup(selectionGroup);
            }
        }
    }

    public override void EndMode(bool cancelCommand = false)
    {
        GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(acceptButtonOn: false, cancelButtonOn: false);
        GlobalCore.UICallback.SetPropertyGridObject(null);
        VPGAMeshObject originalMeshObject = MeshCommand.OriginalMeshObject;
        if (originalMeshObject == null)
        {
            IwAssert.Fails();
        }

        originalMeshObject.MeshExec.ClearSelection();
        if (cancelCommand)
        {
            // Both cancel branches return early, skipping base.EndMode and the repaint below.
            if (MeshCommand.AreEditingExistingCommand)
            {
                MeshCommand.CancelEditing();
                MeshCommand.RollForward();
                return;
            }
            else
            {
                Global.OpenContext.ObjectExec.Select(MeshCommand.OriginalBrepObject, SelectAction.ClearSelectionListFirst);
                MeshCommand.Dispose();
                return;
            }
        }
        else
        {
            // Without preview the result was not computed while editing, so it is executed now and
            // switched to preview, and its graphics and everything downstream are invalidated.
            if (!MeshCommand.PreviewCommand)
            {
                MeshCommand.Invalidate(ValidationTypes.All);
                MeshCommand.PublicExecuteInternal();
                MeshCommand.SetPreview(true);
                MeshCommand.Invalidate(ValidationTypes.AllGraphics);
                MeshCommand.MeshObject.Invalidate(ValidationTypes.AllGraphics);
                MeshCommand.MeshObject.InvalidateForward(ValidationTypes.All);
            }

            MeshCommand.TurnOnBelowMeInCommandStack();
            MeshCommand.NotifyForward();
            MeshCommand.AcceptEditing();
        }

        base.EndMode(cancelCommand: false);
        Global.RepaintAllViews();
    }
}
