/*
 * Runs the interactive mode that shows NewAnimationCommand in the property grid and adds its draft
 * to the scene. BeginMode creates the parameters. Accept and a non-cancelling EndMode both go
 * through Commit, which validates, adds and selects the draft at most once and shows any
 * validation error. EndMode runs once, disposes the parameters, clears the UI and raises Ended.
 */
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class NewAnimationCommandMode : AbstractTopLevelInteractiveCommandMode
{
    private readonly PlatformContext context;
    private readonly AnimationEditor editor;
    private bool ended;

    internal NewAnimationCommand Parameters { get; private set; } = null!;
    internal IwAnimationSequence? Created { get; private set; }
    internal event Action? Ended;

    internal NewAnimationCommandMode(PlatformContext context, AnimationEditor editor)
        : base(null)
    {
        this.context = context;
        this.editor = editor;
    }

    public override void BeginMode()
    {
        CurrentCommand = (Parameters = new NewAnimationCommand(context.AnimationContainer));
        editor.SetStatus("Name the animation, choose Copy from, then enable camera animation, object movements, or both and Accept.");
        GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);
        GlobalCore.UICallback.SetPropertyGridObject(this);
    }

    public override bool DoesCommandModifyExistingObjects() => false;
    /// <summary>
    /// Also refuses when another document has become the open one since the mode began.
    /// </summary>
    public override bool CanExecuteCommand()
        => !ended && !context.IsDisposed && ReferenceEquals(context, Global.OpenContext);

    private bool Commit()
    {
        // A later call after success returns true without adding another copy.
        if (Created is not null) return true;
        if (!CanExecuteCommand()) return false;
        try
        {
            var draft = Parameters.CreateDraft();
            try
            {
                draft.Validate();
                var container = context.AnimationContainer;
                if (container.Animations.Count == 0) container.IsCollapsedInTree = true;
                container.AddChild(draft);
                Created = draft;
                container.SelectAnimation(draft);
                draft.MarkModified();
            }
            finally { if (!ReferenceEquals(Created, draft)) draft.Dispose(); }
            return true;
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or ArgumentException or FormatException)
        {
            Parameters.Message = ex.Message;
            editor.SetStatus(ex.Message);
            return false;
        }
    }

    public override void AcceptAndPopCommandMode()
    {
        // A failed commit leaves the mode open with the error shown, so the user can correct the
        // parameters.
        if (Commit()) base.AcceptAndPopCommandMode();
    }

    public override void EndMode(bool cancelCommand = false)
    {
        if (ended) return;
        // Ending without cancel still commits; a failure there only leaves the message, since the
        // mode ends anyway.
        if (!cancelCommand) Commit();
        ended = true;
        Parameters?.Dispose();
        CurrentCommand = null!;
        GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
        GlobalCore.UICallback.SetPropertyGridObject(null);
        Ended?.Invoke();
        GlobalCore.UICallback.RefreshObjectViewer();
        Global.RepaintAllViews();
    }

    public override void RestartMode()
    {
        if (ended)
        {
            // An ended mode that is still current pops itself instead of showing its grid again.
            if (ReferenceEquals(Global.CommandModeController.CurrentCommandMode, this))
                Global.CommandModeController.PopCommandMode(false, false);
            return;
        }
        GlobalCore.UICallback.SetPropertyGridObject(this);
    }

    /// <summary>
    /// Reports undo as handled so nothing is undone while the mode is open.
    /// </summary>
    public override void Undo(out bool handled) => handled = true;

    /// <summary>
    /// The empty body makes Delete do nothing while this mode is active.
    /// </summary>
    [UICommand(UICommandType.Method, "Delete Operation", "Delete", Key.Delete,
        "Finish the animation command before deleting scene objects")]
    public void DeleteObjectsOrSubObjects()
    {
    }

    internal void Close()
    {
        // Goes through the controller only when this is the current mode; otherwise it ends
        // directly, without committing.
        if (ReferenceEquals(Global.CommandModeController.CurrentCommandMode, this))
            CancelAndPopCommandMode();
        else
            EndMode(true);
    }
}
