/*
 * Runs the interactive mode for creating or re-editing a SubDToBrepCmd. The constructor either
 * takes an existing command and starts editing it, or creates a new command for the SubD and
 * recomputes its levels. BeginMode rolls the part back to the command, checks the SubD control
 * mesh for conversion problems and lets the user abort. EndMode removes the rollback, hides the
 * SubD inputs' parents and makes them unselectable, then selects the resulting brep unless the
 * command was cancelled.
 */
using System.Text;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGATopLevelObjects {
	public class SubDToBrepCmdMode : AbstractConversionCommandMode {
		public SubDToBrepCmd SubDToBrep {
			get {
				return CurrentCommand as SubDToBrepCmd;
			}
			set {
				CurrentCommand = value;
			}
		}

		public SubDToBrepCmdMode(VPGASubDObject subdObj, SubDToBrepCmd optExistingBrepFromSubDCommand) {
			SubDToBrep = optExistingBrepFromSubDCommand;

			if (SubDToBrep == null) {
				SubDToBrep = new SubDToBrepCmd(Global.OpenContext.ActivePart, subdObj);
				SubDToBrep.RecomputeLevels();
			} else {
				SubDToBrep.StartEditing();
			}
			PropertyChanged += OnCommandPropChange;
		}

		public override void UpdateMyCommandByForce() {
			// The command is sent and forward-notified only while preview is on, but the views
			// repaint either way.
			if (PreviewCommand) {
				SubDToBrep.Send();
				SubDToBrep.NotifyForward(default(Notification));
			}
			Global.RepaintAllViews();
		}

		public override void PauseMode() {
			IwAssert.Message("Pause Mode");
		}

		public override void BeginMode() {
			// The command's change notifications stay off during setup, and the finally block
			// turns them back on even after the early return below.
			SubDToBrep.DisablePropertyChangeNotification = true;
			try {
				base.BeginMode();
				GlobalCore.UICallback.SetPropertyGridObject(this);

				PreviewCommand = false;
				SubDToBrep.OwningPart.TemporaryRollBackTo(SubDToBrep);
				IwPolyBrep subDCageMesh = SubDToBrep.GetSingleInput<VPGASubDObject>().SubDExec.ControlMesh;
				IwTArray<SubDCageProblem> subDCageProblems;
				IwTArray<IwTArray<IwPolyFace>> problemPolyFaces;
				StringBuilder stringBuilder = new StringBuilder();
				IwQuadMeshToNurbs.IsValidSubDForConversion(subDCageMesh, out subDCageProblems, out problemPolyFaces);

				for (int idx = 0; idx < subDCageProblems.Size; idx++) {
					SubDCageProblem subDCageProblem = subDCageProblems[idx];

					if (SubDCageProblem.Triangles == subDCageProblem) {
						stringBuilder.AppendFormat("Invalid SubD {0} faces found with more than 5 sides.\nPlease run SubD Checker in SubD editing mode to isolate problems.  Should we abort the conversion?", problemPolyFaces[idx].Size);
						// A yes answer pops this mode and returns at once, so any later problems
						// are not reported.
						if (GlobalCore.UICallback.DisplayQuestionMessage(stringBuilder.ToString(), "nothing here")) {
							Global.CommandModeController.PopCommandMode(false, true);
							return;
						}
					}
				}

			} finally {
				SubDToBrep.DisablePropertyChangeNotification = false;
			}
		}

		public override void EndMode(bool cancelCommand = false) {

			SubDToBrep.GetSingleInput<VPGASubDObject>();

			SubDToBrep.OwningPart.TemporaryRollBackRemove(SubDToBrep);
			
			foreach(VPGASubDObject node in SubDToBrep.GetInputSubDObjects()) {
				node.Parent.IsNodeVisible = false;
				node.Parent.IsNodeSelectable = false;
			}

			GlobalCore.UICallback.SetPropertyGridObject(null);

			// Nothing is selected on cancel, or when the command has no resulting brep.
			if (!cancelCommand && SubDToBrep.ResultingPartBrep != null) {

				Global.OpenContext.ObjectExec.Select(SubDToBrep.ResultingPartBrep, SelectAction.ClearSelectionListFirst);
				
			}

			base.EndMode(cancelCommand);
			Global.RepaintAllViews();
		}

		public override string ToString() {
			return "Brep from SubD Command Mode";
		}
	}
}
