/*
 * Base for commands whose output is a new brep made from some other kind of object. Each instance
 * creates its own VPGARealBrepObject when it is constructed. While an existing command is
 * re-edited, StartEditing keeps a copy of the resulting brep in m_savedResultBrep. CancelEditing
 * puts that copy back and shows the input objects again, and AcceptEditing disposes it.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects {
	[Serializable]
	[PersistedContract("psiw.vpgatoplevelobjects.abstractbrepfromconversion", 1)]
	public abstract class AbstractBrepFromConversion : AbstractTopLevelBrepCommand {
		public AbstractBrepFromConversion(PartHistoryContainer parent) : base(parent) {
			// Creating a new brep here because we no longer have a top level brep
			new VPGARealBrepObject(this);
		}

		#region Private Member Variables
		[PersistedField(1)]
		private IwBrep m_savedResultBrep;
		#endregion Private Member Variables

		#region Dispose
		protected override void Dispose(bool disposing) {
			if (!IsDisposed) {
				if (disposing) {
					if (m_savedResultBrep != null) {
						m_savedResultBrep.Dispose();
					}
				}
				base.Dispose(disposing);
			}
		}
		#endregion Dispose

		#region Public Methods
		public override void StartEditing() {
			base.StartEditing();
			
			m_savedResultBrep = new IwBrep(ResultingPartBrep.Brep);
		}
		
		public override void CancelEditing() {
			if (AreEditingExistingCommand) {
				// The saved brep goes back onto the result, and the field is cleared so that
				// Dispose and AcceptEditing cannot dispose the brep the result now holds.
				ResultingPartBrep.Brep = m_savedResultBrep;
				m_savedResultBrep = null;

				foreach (AbsGeometricObject obj in GetInputGeometryObjects()) {
					obj.IsNodeVisible = true;
				}
				base.CancelEditing();
			}
		}
		public override void AcceptEditing() {
			if (AreEditingExistingCommand) {
				m_savedResultBrep.Dispose();
				m_savedResultBrep = null;
				
				base.AcceptEditing();
				// Clearing the flag after the base accept makes later CancelEditing and
				// AcceptEditing calls skip their bodies until the flag is set again.
				AreEditingExistingCommand = false;
			}
		}
		#endregion
	}
}
