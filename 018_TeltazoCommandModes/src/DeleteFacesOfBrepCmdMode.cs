using System;
using System.Windows.Input;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.CommandModes;

/// <summary>
/// Command mode for interactively deleting faces of a B-rep body.
/// </summary>
public class DeleteFacesOfBrepCmdMode : AbstractTopLevelCommandMode
{
   /// <summary>
   /// Decides whether cancelling disposes the command, when it is new, or rolls back the edits made
   /// to an existing one.
   /// </summary>
   private readonly bool isNewCommand;
   private TopologyType savedSelectionFilter;
   private BrepHistoryVisibility laterVisibility;

   /// <summary>
   /// Gets the command associated with the delete faces operation.
   /// </summary>
   public DeleteFacesOfBrepCmd DeleteCommand => (DeleteFacesOfBrepCmd)CurrentCommand;

   /// <summary>
   /// Constructor of DeleteFacesOfBrepCmdMode.
   /// </summary>
   /// <param name="command">The delete faces command handled by this mode.</param>
   /// <param name="isNewCommand">Whether this is a new command being created or an existing command being edited.</param>
   public DeleteFacesOfBrepCmdMode(DeleteFacesOfBrepCmd command, bool isNewCommand = false)
   : base(command)
   {
      CurrentTopLevelCommand = command;
      this.isNewCommand = isNewCommand;
   }

   /// <summary>
   /// Initializes the command mode by setting up selection filters and UI.
   /// </summary>
   public override void BeginMode()
   {
      base.BeginMode();

      // The user's selection filter is saved here and restored in EndModeCore; picking is limited
      // to faces while the mode is active.
      savedSelectionFilter = Global.OpenContext.ObjectExec.ActiveSelectionFilter;
      Global.OpenContext.ObjectExec.ActiveSelectionFilter = TopologyType.Face;

      HideGizmos();

      // The visibility snapshot is taken before commands lower in the stack are hidden, so EndMode
      // can restore it even if ending throws.
      laterVisibility = new BrepHistoryVisibility(DeleteCommand);
      DeleteCommand.TurnOffBelowMeInCommandStack(true);

      DeleteCommand.DisableCommandUpdateMethod = false;

      GlobalCore.UICallback.SetPropertyGridObject(DeleteCommand);
      DeleteCommand.SetActiveExternalSelection(0, false);
      DeleteCommand.RefreshSelectionPreview();
      GlobalCore.UICallback.RefreshObjectViewer();
   }

   /// <summary>
   /// Tracks the face of the resulting brep under the cursor.
   /// </summary>
   /// <param name="x">Mouse X position on the screen.</param>
   /// <param name="y">Mouse Y position on the screen.</param>
   /// <param name="leftButtonPressed">Indicates whether the left button is currently pressed.</param>
   public override void MouseMoveXY(int x, int y, bool leftButtonPressed)
   {
      var resultingPart = DeleteCommand.ResultingPartBrep;

      resultingPart.ClearSubObjectsUnderCursor(false, true);
      Global.ClearSelectionHits();
      Global.HitUnderMouse = null;
      Global.LastHitUnderMouse = null;

      // Faces are only tracked while external selection slot 0 is active; other slots keep their
      // own picking.
      if (DeleteCommand.GetActiveExternalSelectionIndex() == 0 && resultingPart.Pick(x, y, IwSubObjectFilterType.Face))
      {
         Global.HitUnderMouse = Global.GetClosestSelectionHit();
         Global.LastHitUnderMouse = Global.HitUnderMouse;
      }

      // Highlight state is set on sub-objects, so the topology is invalidated to redraw hover
      // changes.
      resultingPart.Invalidate(ValidationTypes.Geometry);

      Global.RepaintAllViews();
   }

   /// <summary>
   /// Records the mouse down position.
   /// </summary>
   /// <param name="sender">The view associated with the update.</param>
   /// <param name="mouseData">The data related to the mouse event, such as location and button state.</param>
   public override void MouseDown(object sender, IwMouseData mouseData)
   {
      MouseDownPt = new IwVector2d(mouseData.X, mouseData.Y);
   }

   /// <summary>
   /// Handles the mouse up operation of DeleteFacesOfBrepCmdMode.
   /// </summary>
   /// <param name="sender">The view associated with the update.</param>
   /// <param name="mouseData">The data related to the mouse event, such as location and button state.</param>
   public override void MouseUp(object sender, IwMouseData mouseData)
   {
      // A right click commits the edit and leaves the mode.
      if (mouseData.RightButton)
      {
         AcceptAndPopCommandMode();
         return;
      }

      var resultingPart = DeleteCommand.ResultingPartBrep;

      // Only a left click on the resulting body while slot 0 is active adds faces; anything else
      // is ignored.
      if (!mouseData.LeftButton ||
         DeleteCommand.GetActiveExternalSelectionIndex() != 0 ||
         Global.ObjectUnderMouse != resultingPart)
      {
         return;
      }

      var faces = resultingPart.GetSubObjectsUnderCursor<IwFace>();

      if (faces is null || faces.Count == 0)
      {
         return;
      }

      // Hover state is cleared before the faces are handed over, so no highlight stays on faces
      // that are being deleted.
      resultingPart.ClearSubObjectsUnderCursor(false, true);
      Global.ClearSelectionHits();
      Global.HitUnderMouse = null;
      Global.LastHitUnderMouse = null;

      DeleteCommand.AddFacesToDelete(faces);
   }

   public override void EndMode(bool cancelCommand = false)
   {
      using var deleteFaceEdit = DiagnosticTopLevelJournal.BeginEndEditing(
         DeleteCommand,
         cancelCommand);

      try
      {
         EndModeCore(cancelCommand);
      }
      finally
      {
         // Visibility is restored in finally so hidden bodies come back even if ending fails; the
         // journal is completed only on success.
         laterVisibility?.Restore();
      }

      deleteFaceEdit?.Complete();
   }

   private void EndModeCore(bool cancelCommand)
   {
      var command = DeleteCommand;

      Global.ClearSelectionHits();
      Global.HitUnderMouse = null;
      Global.LastHitUnderMouse = null;

      Global.OpenContext.ObjectExec.ClearSelection();
      command.OriginalBrepOperand.AbsExecutive.ClearSelection();
      command.DisableCommandUpdateMethod = false;

      // A cancelled new command never existed before the mode began, so it is disposed after the
      // stack below is shown again.
      if (cancelCommand && isNewCommand)
      {
         command.TurnOnBelowMeInCommandStack();
         command.Dispose();
      }
      else
      {
         if (cancelCommand)
         {
            command.CancelEditing();
         }
         else
         {
            command.AcceptEditing();
         }

         // Both accept and cancel on an existing command end by refreshing, notifying dependents,
         // updating the stack below and selecting the command.
         command.RefreshSelectionPreview();
         command.TurnOnBelowMeInCommandStack();
         command.NotifyForward(Notification.InvalidateAll);
         command.UpdateBelowMeInCommandStack();
         Global.OpenContext.ObjectExec.Select(command, SelectAction.ClearSelectionListFirst);
      }

      Global.OpenContext.ObjectExec.ActiveSelectionFilter = savedSelectionFilter;

      GlobalCore.UICallback.SetEditingObject(null);
      GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
      GlobalCore.UICallback.SetPropertyGridObject(null);

      DeleteGizmos();
      GlobalCore.UICallback.RefreshObjectViewer();
      Global.RepaintAllViews();
   }

   /// <summary>
   /// String representation of the command.
   /// </summary>
   /// <returns>The name of the delete faces command.</returns>
   public override string ToString()
   {
      return DeleteFacesOfBrepCmd.GetCommandName();
   }
}
