using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.SubCommands;
using TopologyType = Teltazo.SolidsSharp.Core.TopologyType;

namespace Teltazo.CommandModes
{
	/// <summary>
	/// This CommandMode class lets you pick the faces to extract from a brep.
	/// </summary>
	public class ExtractFacesOfBrepCmdMode : AbstractTopLevelCommandMode
	{
		/// <summary>
		/// Casts the base command; the constructor always passes an ExtractFacesOfBrepCmd.
		/// </summary>
		public ExtractFacesOfBrepCmd ExtractCommand
		{
			get { return (ExtractFacesOfBrepCmd)CurrentCommand; }
		}

		/// <summary>
		/// True when the mode was opened for a freshly created command, so a cancel disposes it
		/// instead of reverting it.
		/// </summary>
		readonly bool isNewCommand;

		TopologyType savedSelectionFilter;
		BrepHistoryVisibility laterVisibility;

		public ExtractFacesOfBrepCmdMode(ExtractFacesOfBrepCmd command, bool isNewCommand=false)
			: base(command)
		{
			CurrentTopLevelCommand = command;

			this.isNewCommand = isNewCommand;
		}

		public override void BeginMode()
		{
			base.BeginMode();

			//set Brep selection filter
			savedSelectionFilter = Global.OpenContext.ObjectExec.ActiveSelectionFilter;
			Global.OpenContext.ObjectExec.ActiveSelectionFilter = TopologyType.Face;

			//hide the gizmos
			HideGizmos();

			// Captured before hiding lower commands so the visibility can be restored when the
			// mode ends, even if ending throws.
			laterVisibility = new BrepHistoryVisibility(ExtractCommand);
			ExtractCommand.TurnOffBelowMeInCommandStack(true);

			//allow updates to the history subset now
			ExtractCommand.DisableCommandUpdateMethod = true;

			//active entity should always be the external selection
			ExtractCommand.SetPreview(false);
			// Picking and clicking below act only while selection index 0 is active.
			ExtractCommand.SetActiveExternalSelection(0, false);

			//put current selection in command
			foreach (IwSelectionGroup selGroup in ExtractCommand.ExternalSelection.SelectionGroups)
			{
				BrepOperandTools.RestoreSelection(ExtractCommand.OriginalBrepOperand, selGroup);
			}
			ExtractCommand.UpdateAllCommandSelectionLists();

			//gui setup
			GlobalCore.UICallback.SetPropertyGridObject(ExtractCommand);
			GlobalCore.UICallback.RefreshObjectViewer();
		}

		public override void MouseMoveXY(int x, int y, bool leftButtonPressed)
		{
			//refresh pick
			AbsGeometricObject brepOp = ExtractCommand.OriginalBrepOperand;
			// The hover state is rebuilt from scratch on each move so stale hits are not shown.
			brepOp.ClearSubObjectsUnderCursor(false, true);

			Global.ClearSelectionHits();
			Global.HitUnderMouse = null;
			Global.LastHitUnderMouse = null;
			if (ExtractCommand.GetActiveExternalSelectionIndex() == 0 && brepOp.Pick(x, y, IwSubObjectFilterType.Face))
			{
				Global.HitUnderMouse = Global.GetClosestSelectionHit();
				Global.LastHitUnderMouse = Global.HitUnderMouse;
			}

			brepOp.Invalidate(ValidationTypes.Shader);

			Global.RepaintAllViews();
		}

		/// <summary>
		/// Mouse Up event handler.
		/// </summary>
		/// <param name="mouseData"></param>
		public override void MouseUp(object sender, IwMouseData mouseData)
		{
			if (mouseData.RightButton)
			{
				AcceptAndPopCommandMode();
				return;
			}

			AbsGeometricObject brepOp = ExtractCommand.OriginalBrepOperand;

			if (!mouseData.LeftButton || ExtractCommand.GetActiveExternalSelectionIndex() != 0 || Global.ObjectUnderMouse != brepOp)
			{ return; }

			HashSet<IwFace> faces = brepOp.GetSubObjectsUnderCursor<IwFace>();
			if (faces == null || faces.Count == 0)
			{ return; }

			//
			// Selecting faces in the face group doesn't include them in the selection
			// set the original body back up to its saved face selection and go from there.
			//
			brepOp.AbsExecutive.ClearSelection();

			//put back the existing selections
			foreach (IwSelectionGroup selGroup in ExtractCommand.ExternalSelection.SelectionGroups)
			{
				BrepOperandTools.RestoreSelection(brepOp, selGroup);
			}

			//select new face
			foreach (IwFace face in faces)
			{
				brepOp.AbsExecutive.SelectSubObject(face, ToggleSelectionOption ? SelectAction.ToggleSelection : SelectAction.AddToSelectionList);
			}

			//tell brep operand to grab new selection list
			ExtractCommand.ExternalSelection.AddOrReplaceGroup(BrepOperandTools.CreateSelectionGroup(brepOp, true));
			ExtractCommand.UpdateAllCommandSelectionLists();

			ExtractCommand.Invalidate(ValidationTypes.Geometry);

			// We want to repaint at the tool level to refresh the transparency.
			// The edge highlights would update at the part level automatically, because the data is stored in the graphics part attributes.
			brepOp.Invalidate(ValidationTypes.Shader);
			Global.RepaintAllViews();
		}

		/// <param name="cancelCommand">True if editing was cancelled.</param>
		public override void EndMode(bool cancelCommand = false)
		{
			// The journal scope wraps the whole end; Restore runs in finally, but Complete is
			// reached only if ending did not throw.
			using (DiagnosticSessionRecorder.Mutation mutation = DiagnosticTopLevelJournal.BeginEndEditing(ExtractCommand, cancelCommand))
			{
				try
				{
					EndModeCore(cancelCommand);
				}
				finally
				{
					laterVisibility?.Restore();
				}

				mutation?.Complete(null);
			}
		}

		void EndModeCore(bool cancelCommand)
		{
			ExtractFacesOfBrepCmd theCommand = ExtractCommand;

			//clear selection
			Global.ClearSelectionHits();
			Global.HitUnderMouse = null;
			Global.LastHitUnderMouse = null;

			Global.OpenContext.ObjectExec.ClearSelection();
			theCommand.OriginalBrepOperand.AbsExecutive.ClearSelection();

			//allow history subset to update
			theCommand.DisableCommandUpdateMethod = false;

			// Cancelling a brand-new command drops it completely; otherwise the command is
			// regenerated, after reverting on cancel or before accepting on success.
			if (cancelCommand && isNewCommand)
			{
				theCommand.TurnOnBelowMeInCommandStack();

				//the entire part was cancelled, including the command from the stack.
				theCommand.Dispose();
			}
			else
			{
				//command's results were rejected
				if (cancelCommand)
				{
					theCommand.CancelEditing();
				}

				//regen parts
				theCommand.PublicExecuteInternal();

				if (cancelCommand == false)
				{
					theCommand.AcceptEditing();
				}

				theCommand.ResultingPartBrep.IsNodeVisible = true;

				//inform the UI
				theCommand.TurnOnBelowMeInCommandStack();
				theCommand.NotifyForward(Notification.InvalidateAll);
				theCommand.UpdateBelowMeInCommandStack();
				Global.OpenContext.ObjectExec.Select(theCommand, SelectAction.ClearSelectionListFirst);
			}

			// Restored on every path, undoing the face-only filter set in BeginMode.
			Global.OpenContext.ObjectExec.ActiveSelectionFilter = savedSelectionFilter;
			GlobalCore.UICallback.SetEditingObject(null, false);
			GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
			GlobalCore.UICallback.SetPropertyGridObject(null);

			DeleteGizmos();
			GlobalCore.UICallback.RefreshObjectViewer();
			Global.RepaintAllViews();
		}

		public override string ToString()
		{
			return ExtractFacesOfBrepCmd.GetCommandName();
		}
	}
}
