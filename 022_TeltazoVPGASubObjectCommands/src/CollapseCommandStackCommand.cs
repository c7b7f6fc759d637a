/*
 * Collapses a model's command history after a Yes/No confirmation. On Yes, the executive saves its
 * current state as the rebuild starting point and the command stack is emptied, so earlier
 * commands can no longer be undone or replayed. Undo reports no change.
 */
using System;
using System.Linq;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using System.Windows;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp;
using Teltazo.VPGA;
using Teltazo.LicenseInterfaceCyborg;
using Teltazo.SolidsWorksGeom;

namespace Teltazo.VPGASubObjectCommands {
	[Serializable()]
	public class CollapseCommandStackCommand : AbstractSubObjectCommand {
		public CollapseCommandStackCommand(AbstractExecutive executive) : base(executive) { }

		public override AbstractSubObjectCommand Copy() {
			return new CollapseCommandStackCommand(AbsExec);
		}

		protected override GeomCommandExecutionResult ExecuteInternal() {
			GeomCommandExecutionResult gcer;
			MessageBoxResult res = MessageBox.Show(CommandStrings.CollapseCommand_Warning, CommandStrings.CollapseCommand_Caption, MessageBoxButton.YesNo);
			if (res == MessageBoxResult.Yes) {
				bool saved;
				// Runs before the stack is cleared, while the state built by the existing commands
				// is still in place.
				AbsExec.SaveInitialStateForRebuild(out saved);
				AbsExec.CommandStack.Clear(true);
				AbsExec.CommandStack.CurrentCommandNode = null;
				// Forces a collection so the objects held by the cleared commands can be reclaimed
				// at once.
				GC.Collect();
				gcer = new GeomCommandExecutionResult(GeomOperationTypes.All);
			} else {
				gcer = new GeomCommandExecutionResult(GeomOperationTypes.None);
			}
			return gcer;
		}

		protected override GeomOperationTypes UndoInternal(Teltazo.SolidsApplications.CommandStack.StackChangeType change = Teltazo.SolidsApplications.CommandStack.StackChangeType.MoveBack) {
			return GeomOperationTypes.None;
		}

		public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd) {
			//not applicable
		}

		public override string GetName() {
			return CommandLabels.CollapseCommandStack;
		}
	}
}
