/*
 * Manages the display and selection state around an interactive Brep command session.
 * BrepHistoryVisibility records the visibility and transparency of the geometry produced by
 * earlier history commands so that it can be put back later. AbstractBrepOperationCmdMode runs the
 * session in two steps. BeginMode hides the history below the command, shows either the preview
 * result or the original Brep, and reselects the command's external selection. EndMode either
 * abandons the edit or runs the command, re-enables the history and accepts it, all inside an
 * optional diagnostic journal mutation.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.CommandModes
{
	/// <summary>
	/// Snapshots are taken once, in the constructor, and only Restore writes them back.
	/// </summary>
	internal sealed class BrepHistoryVisibility {
		/// <summary>
		/// Each entry holds the geometry with its visibility, transparency switch and transparency
		/// value as they were when the snapshot was taken.
		/// </summary>
		private readonly List<(AbsGeometricObject Geometry, bool VisibleBeforePreview, bool TransparencyBeforePreview, double TransparencyValueBeforePreview)> objects = [];

		internal BrepHistoryVisibility(AbstractTopLevelCommand command) {
			IReadOnlyList<AbstractTopLevelCommand> commandsBelowCommand = PartHistoryContainer.GetCommandsBelowMe(command);
			foreach (AbstractTopLevelCommand cmdBelow in commandsBelowCommand) {
				if (cmdBelow.Children is not null) {
					foreach (GraphNode child in cmdBelow.Children) {
						AbsGeometricObject? absGeomObj = child as AbsGeometricObject;
						if (absGeomObj is null) continue;
						objects.Add((absGeomObj, absGeomObj.IsNodeVisible, absGeomObj.UseTransparency, absGeomObj.Transparency));
					}
				}
				// The check runs after the children are recorded, so the rollback node's own
				// geometry is included and nothing after it is.
				if (cmdBelow == command.OwningPart.RollbackNode) {
					return;
				}
			}
		}

		internal void Restore() {
			foreach ((AbsGeometricObject Geometry, bool VisibleBeforePreview, bool TransparencyBeforePreview, double TransparencyValueBeforePreview) obj in objects) {
				// Geometry disposed since the snapshot is skipped rather than written to.
				if (obj.Geometry.IsDisposed) { continue; }
				obj.Geometry.IsNodeVisible = obj.VisibleBeforePreview;
				obj.Geometry.UseTransparency = obj.TransparencyBeforePreview;
				obj.Geometry.Transparency = obj.TransparencyValueBeforePreview;
			}
		}
	}

	public abstract class AbstractBrepOperationCmdMode<CMDTYPE> : AbstractTopLevelCommandMode where CMDTYPE : AbstractTopLevelBrepCommand {
		public CMDTYPE BrepCommand {
			// Yields null when CurrentCommand is not a CMDTYPE; BeginMode asserts on that case.
			get => CurrentCommand as CMDTYPE;
			set => CurrentCommand = value;
		}

		public AbstractBrepOperationCmdMode(AbstractTopLevelBrepCommand command) : base(command) {
		}

		public override void PauseMode() {
			IwAssert.Message("Pause Mode");
		}

		public override void BeginMode() {
			base.BeginMode();

			GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);

			if (BrepCommand == null) { IwAssert.Fails(); }
			BrepCommand.TurnOffBelowMeInCommandStack(true);

			// In preview, the computed result is shown opaque and the original Brep, its parent
			// and the command node are hidden; otherwise only the original is shown for selection.
			if (PreviewCommand) {
				BrepCommand.ResultingPartBrep.IsNodeVisible = true;
				BrepCommand.ResultingPartBrep.UseTransparency = false;
				BrepCommand.OriginalBrepObject.IsNodeVisible = false;
				BrepCommand.OriginalBrepObject.Parent.IsNodeVisible = false;
				BrepCommand.IsNodeVisible = false;
			}
			else {
				BrepCommand.IsNodeVisible = false;
				BrepCommand.ResultingPartBrep.IsNodeVisible = false;
				BrepCommand.OriginalBrepObject.IsNodeVisible = true;
				BrepCommand.OriginalBrepObject.Parent.IsNodeVisible = true;
			}


			// Set before reselecting, so that the selection changes below do not trigger a
			// recompute; BrepFilletCmd.UpdateCommandIfInvalid returns early while this flag is
			// set.
			BrepCommand.DisableCommandUpdateMethod = true;
			if (BrepCommand.ExternalSelection != null) {
				// Reapplies each stored selection group to the original Brep, so an edited command
				// opens with its previous picks highlighted.
				foreach (var ss in BrepCommand.ExternalSelection.SelectionGroups!) {
					BrepCommand.OriginalBrepObject.SelectSubObjectsUsingSelectionGroup(ss);
				}
			}
			
		}
		
		public override void EndMode(bool cancelCommand = false) {
			using DiagnosticSessionRecorder.Mutation? diagnosticMutation = DiagnosticTopLevelJournal.BeginEndEditing(BrepCommand, cancelCommand);
			EndModeCore(cancelCommand);
			// The using declaration disposes the mutation on every path, but Complete is only
			// called when journaling produced one.
			if (diagnosticMutation is null) {
				return;
			}
			diagnosticMutation.Complete();
		}

		private void EndModeCore(bool cancelCommand) {
			GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
			GlobalCore.UICallback.SetPropertyGridObject(null);

			VPGABrepObject? input_brep_obj = BrepCommand.OriginalBrepObject;
			if(input_brep_obj == null) { IwAssert.Fails(); }
			input_brep_obj.BrepExec!.ClearSelection();

			// Cancelling an existing command restores its saved state and rolls the history
			// forward again; cancelling a new command selects the original Brep and disposes the
			// command.
			if (cancelCommand) {
				if (BrepCommand.AreEditingExistingCommand) {
					BrepCommand.CancelEditing();
					BrepCommand.RollForward();
				}
				else {
					Global.OpenContext!.ObjectExec!.Select(
						BrepCommand.OriginalBrepObject, SelectAction.SelectOnly);
					BrepCommand.Dispose();
				}
			}
			else {
				// When no preview was shown, the result is computed here first, then preview is
				// switched on and bounds, view and downstream results are invalidated so the new
				// Brep is redrawn.
				if (!BrepCommand.PreviewCommand) {
					BrepCommand.Invalidate(ValidationTypes.ResultRepresentation | ValidationTypes.ResultModified | ValidationTypes.ViewRepresentation | ValidationTypes.ColorUpdated);
					BrepCommand.PublicExecuteInternal();
					BrepCommand.SetPreview(true);
					BrepCommand.Invalidate(ValidationTypes.GeometricBounds | ValidationTypes.ViewRepresentation | ValidationTypes.SubObjects);
					BrepCommand.ResultingPartBrep.Invalidate(ValidationTypes.GeometricBounds | ValidationTypes.ViewRepresentation | ValidationTypes.SubObjects);
					BrepCommand.ResultingPartBrep.Invalidate(ValidationTypes.GeometricBounds);
					BrepCommand.ResultingPartBrep.InvalidateForward(ValidationTypes.ResultRepresentation | ValidationTypes.ResultModified | ValidationTypes.ViewRepresentation | ValidationTypes.ColorUpdated);
				}
				// Runs on both the preview and non-preview paths, before the history below is
				// turned back on and forward notification is sent.
				BrepCommand.ResultingPartBrep.Brep!.IDMappersGenerateUniqueIDs();

				BrepCommand.TurnOnBelowMeInCommandStack();
				BrepCommand.NotifyForward(Notification.UpdateData);

				BrepCommand.AcceptEditing();

				// Called only after AcceptEditing, so the base mode ends with the command's edits
				// already committed.
				base.EndMode(cancelCommand: false);

				Global.RepaintAllViews();
			}
		}
	}
}
