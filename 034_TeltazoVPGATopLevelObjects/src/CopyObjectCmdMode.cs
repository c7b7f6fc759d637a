/*
 * Drives an interactive copy of graphic objects by wrapping a CopyObjectCmd. The command is either
 * built new from the originals or is an existing one reopened for editing. The constructor sets up
 * the command and fills CopyList with the names of the nodes whose ids the command holds.
 * BeginMode refreshes that list and hands the mode to the property grid. EndMode either commits
 * the command to history or backs it out.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using System;
using System.Collections.ObjectModel;

namespace Teltazo.VPGATopLevelObjects
{
  public class CopyObjectCmdMode : AbstractTopLevelCommandMode
  {
    #region Properties

    /// <summary>
    /// Node names shown in the dialog list. UpdateDialogListBoxes rebuilds it from scratch, so it
    /// mirrors the command's CopyIds in the same order.
    /// </summary>
    public ObservableCollection<string> CopyList { get; set; }

    public CopyObjectCmd CurrentCommand
    {
      get { return this.AbstractCurrentCommand as CopyObjectCmd; }
      set { this.AbstractCurrentCommand = value; }
    }

    #endregion Properties

    #region Constructor

    public override bool CanExecuteCommand()
    {
      return true;
    }

    public CopyObjectCmdMode(IwTArray<GraphicObject> originals, CopyObjectCmd optExistingCopyObjectCommand)
    {
      // With preview off, EndMode has to call Send itself before it commits the command.
      this.PreviewCommand = false;
      this.CurrentCommand = optExistingCopyObjectCommand;
      this.CopyList = new ObservableCollection<string>();
      // A null second argument means a fresh copy. Otherwise the existing command is reopened, and
      // EndMode must later close it with AcceptEditing or CancelEditing.
      if (this.CurrentCommand == null)
      {
        this.CurrentCommand = new CopyObjectCmd(originals);
      }
      else
      {
        this.CurrentCommand.StartEditing();
      }

      this.UpdateDialogListBoxes();
    }

    //Handle events
    public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
    {
      this.UpdateCommand();
    }

    public void UpdateCommand()
    {
      Global.RepaintAllViews();
    }
    #endregion Constructor

    #region Public_Functions

    public void UpdateDialogListBoxes()
    {
      this.CopyList.Clear();

      for (int ix = 0; ix < this.CurrentCommand.CopyIds.Size; ++ix)
      {
        int id = this.CurrentCommand.CopyIds[ix];
        // Each id is resolved through the open context's object container, and the name is read
        // straight off the returned node.
        GraphicNode TempNode = Global.OpenContext.GraphicObjContainer.GetNodeFromId(id);
        this.CopyList.Add(TempNode.Name);
      }
    }
    #endregion Public_Functions

    #region Public Override Functions

    public override void Render(Viewport viewport)
    {
      if (viewport == Global.ActiveViewport)
      {
        String fpsReport = Global.PlatformSettings.DisplayCommandModeName;
      }
    }

    public override void BeginMode()
    {
      this.PreviewCommand = false;
      if (this.CurrentCommand == null)
      {
        // BeginMode needs the command set by the constructor; reaching here without one trips the
        // assertion.
        IwAssert.Fails();
      }

      //Ensure the selection list box is correct.
      this.UpdateDialogListBoxes();

      UICallback.SetPropertyGridObject(this);
      Global.RepaintAllViews();
    }

    public void PreviewBrepBooleanOn()
    {
      this.CurrentCommand.Send();
      Global.RepaintAllViews();
    }
    public void PreviewBrepBooleanOff()
    {
      this.CurrentCommand.SetPreview(false);
    }

    public override void EndMode(bool cancelCommand = false)
    {
      UICallback.SetPropertyGridObject(null);

      // Cancelling an edit of an existing command restores its earlier state and rolls it forward
      // again. A command created by this mode is disposed instead.
      if (cancelCommand)
      {
        if (this.CurrentCommand.AreEditingExistingCommand)
        {
          this.CurrentCommand.CancelEditing();
          this.CurrentCommand.RollForward();
        }
        else
        {
          //Dispose of our current command.   Creating a new command will put it in the graph.
          this.CurrentCommand.Dispose();
        }
      }
      else
      {
        // Commit path: send unless a preview already did, push a data notification downstream,
        // close editing, then roll history to its end so later commands see the result.
        if (!this.PreviewCommand)
        {
          this.CurrentCommand.Send();
        }
        this.CurrentCommand.NotifyForward(Notification.DATA);
        this.CurrentCommand.AcceptEditing();
        Global.OpenContext.HistoryContainer.RollForwardToEnd();
        Global.RepaintAllViews();
      }
    }

    public override string ToString()
    {
      return "Copy Command Mode";
    }

    #endregion Public Override Functions
  }
}
