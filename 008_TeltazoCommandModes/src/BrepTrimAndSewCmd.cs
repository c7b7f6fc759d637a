/*
 * Defines a persisted command that merges several Brep objects, identified by GUID, into a single
 * Brep. ExecuteInternal fetches a world-space geometry copy for each stored ID, skipping IDs that
 * return nothing, and trims and sews the copies together. A null result is reported as Failed.
 * Otherwise the new Brep becomes the resulting object's Brep and that object is shown. If an
 * exception is thrown, the resulting Brep is cleared and the method still returns Modify.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.GlobalLibrary;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes {
	[PersistedContract("psiw.commandmodes.breptrimandsewcmd", 1)]
	[Serializable]
	public class BrepTrimAndSewCmd : AbstractTopLevelBrepCommand {

		public static string GetToolTip() {
			return "Trim and Sew Breps together into a single Brep";
		}
		public static string GetCommandName() {
			return "Trim and Sew";
		}

		public static string GetURI24Resource() {
			return "avares://PowerSurfacingStudio/Resources/Brep/S_TrimNSew_24.png";
		}

		public static string GetURI32Resource() {
			return "avares://PowerSurfacingStudio/Resources/Brep/S_TrimNSew_32.png";
		}

		public override Uri GetURI() {
			return new Uri(GetURI24Resource());
		}

		public override string GetTypeName() {
			return GetCommandName();
		}

		[PersistedField(1)]
		public IwTArray<Guid> TrimmedObjectsIds = new IwTArray<Guid>();

		public BrepTrimAndSewCmd(PartHistoryContainer parent) : base(parent) { }

		protected override void Dispose(bool disposing) {
			if (!IsDisposed) {
				if (disposing) {
					TrimmedObjectsIds.Dispose();
				}
				base.Dispose(disposing);
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal() {

			try {
				IwTArray<IwBrep?> breps = new IwTArray<IwBrep?>();
				for(int i=0; i< TrimmedObjectsIds.Size; i++) {
					// Copies come back in world space, so the inputs are combined in a common
					// frame; IDs that return null are left out.
					IwBrep? brep = GlobalCallback.GetWorldSpaceGeometryCopyFromUniqueID(TrimmedObjectsIds[i]);
					if (brep != null)
						breps.Add(brep);
				}
				IwBrep? newBrep = IwBrep.TrimAndSewBreps(breps);
				if (newBrep is null) {
					return new GeomCommandExecutionResult(GeomOperationTypes.Failed);
				}
				VPGABrepObject? resultingObject = ResultingGraphicObject as VPGABrepObject;
				if (resultingObject is null) { IwAssert.Fails(); }
				// The resulting graphic object is asserted to be a VPGABrepObject before its Brep
				// is replaced.
				resultingObject.BrepExec!.Brep = newBrep;
				ResultingGraphicObject.IsNodeVisible = true;
			}
			catch {
				// On an exception, the result's Brep is set to null and execution falls through to
				// the Modify return below.
				VPGABrepObject? resultingObject = ResultingGraphicObject as VPGABrepObject;
				if (resultingObject is null) { IwAssert.Fails(); }
				resultingObject.BrepExec!.Brep = null;
			}
			return new GeomCommandExecutionResult(GeomOperationTypes.Modify);
		}
	}
}
