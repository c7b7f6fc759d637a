/*
 * Drives creating or editing a CopyObjectCmd and shows the originals' names in CopyList. Preview
 * starts off, so finishing the mode sends the command once unless PreviewBrepBooleanOn already
 * sent it. Cancelling disposes a new command or restores an edited one.
 */
using System.Collections.ObjectModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;


namespace Teltazo.CommandModes;

public class CopyObjectCmdMode : AbstractTopLevelCommandMode
{
    public ObservableCollection<string> CopyList { get; set; }

    /// <summary>
    /// Null when CurrentCommand is not a CopyObjectCmd.
    /// </summary>
    public new CopyObjectCmd CopyObject
    {
        get { return this.CurrentCommand as CopyObjectCmd; }
        set { this.CurrentCommand = value; }
    }

    public override bool CanExecuteCommand()
    {
        return true;
    }

    public CopyObjectCmdMode(IwTArray<AbsGeometricObject> originals, CopyObjectCmd optExistingCopyObjectCommand)
        : base(null)
    {
        this.PreviewCommand = false;
        CopyObject = optExistingCopyObjectCommand;
        CopyList = new ObservableCollection<string>();

        // With no command given, a new one is built in the active part from the originals; an
        // existing one is put into edit state.
        if (CopyObject == null)
        {
            CopyObject = new CopyObjectCmd(Global.OpenContext.ActivePart, originals);
        }
        else
        {
            CopyObject.StartEditing();
        }

        UpdateDialogListBoxes();
    }

    /// <summary>
    /// Ids that no longer resolve are skipped, so the list can be shorter than CopyIds.
    /// </summary>
    public void UpdateDialogListBoxes()
    {
        CopyList.Clear();

        for (uint i = 0; i < CopyObject.CopyIds.Size; i++)
        {
            Guid uniqueid = CopyObject.CopyIds[i];
            AbsGeometricObject obj = Global.OpenContext.GraphicObjContainer.GetNodeFromId(uniqueid);

            if (obj != null)
            {
                CopyList.Add(obj.Name);
            }
        }
    }

    public override void Render(Viewport viewport)
    {
    }

    public override void BeginMode()
    {
        this.PreviewCommand = false;
        // The mode expects a command from the constructor; a missing one triggers an assertion.
        if (CopyObject == null)
        {
            IwAssert.Fails();
        }
        UpdateDialogListBoxes();
        GlobalCore.UICallback.SetPropertyGridObject(this);
        Global.RepaintAllViews();
    }

    public override void EndMode(bool cancelCommand = false)
    {
        GlobalCore.UICallback.SetPropertyGridObject(null);

        if (cancelCommand)
        {
            // An edited command drops its edits and is rolled forward to reapply its stored state,
            // while a new one is only disposed.
            if (CopyObject.AreEditingExistingCommand)
            {
                CopyObject.CancelEditing();
                CopyObject.RollForward();
            }
            else
            {
                CopyObject.Dispose();
            }
        }
        else // finish command
        {
            // With preview off, the command is sent here; after PreviewBrepBooleanOn it was
            // already sent.
            if (PreviewCommand == false)
            {
                CopyObject.Send();
            }

            CopyObject.NotifyForward(Notification.InvalidateAll);

            CopyObject.AcceptEditing();

            Global.RepaintAllViews();
        }
    }

    public void PreviewBrepBooleanOn()
    {
        this.CopyObject.Send();
        // The flag is set after sending, so EndMode will not send the command a second time.
        this.PreviewCommand = true;
        Global.RepaintAllViews();
    }

    public void PreviewBrepBooleanOff()
    {
        // Only the command's preview is switched off, and PreviewCommand keeps its current value.
        this.CopyObject.SetPreview(false);
    }

    public override string ToString()
    {
        return "Copy Command Mode";
    }
}
