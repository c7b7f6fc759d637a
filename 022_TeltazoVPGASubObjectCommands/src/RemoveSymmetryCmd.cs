/*
 * Removes the symmetry plane from the SubD control mesh with a remove-symmetry mesh operation
 * built from the current plane. It then sets the symmetry type to none and clears the selection.
 * The old plane and type are saved first. Undo reverses the mesh operation, restores the plane and
 * type, and rolls back the tweak-table edits started by SetupTweakUndo.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Local Command Class to remove the symmetry plane from the current SubD
	/// </summary>
	[Serializable]
	public class RemoveSymmetryCmd : SubDCommand
	{
		#region publicFunctions

		public RemoveSymmetryCmd( SubDExecutive executive ) : base( executive )
		{ }

		#endregion

		#region protectedMethods

		protected override void Dispose( bool disposing )
		{
			if ( !disposed )
			{
				if ( disposing && m_removeSymmetry != null )
					m_removeSymmetry.Dispose();
				base.Dispose( disposing );
			}
		}

		public override AbstractSubObjectCommand Copy()
		{
			// Only the saved plane is carried into the copy.
			return new RemoveSymmetryCmd( SubDExec ) { m_undoSymmetryPlane = m_undoSymmetryPlane };
		}

		#endregion

		#region privateData

		private IwAxis2Placement m_undoSymmetryPlane;
		private IwSymmetryType m_undoSymmetryType;
		private IwRemoveSymmetryPMO m_removeSymmetry;

		#endregion

		#region internal operations

        protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// Starts tweak-table undo tracking before the mesh changes. UndoInternal pairs it with
			// UndoTweakTableEdits.
			SetupTweakUndo<IwPolyFace>( null );
			IwPolyBrep controlMesh = SubDExec.ControlMesh;
			// Save the previous symmetry plane
			m_undoSymmetryPlane = SubDExec.SymmetryPlane;
			m_undoSymmetryType = SubDExec.SymmetryType;
			m_removeSymmetry = new IwRemoveSymmetryPMO( m_undoSymmetryPlane);

			m_removeSymmetry.ExecuteCommand( controlMesh );
			SubDExec.SymmetryType = IwSymmetryType.No;
			SubDExec.ClearSelection();

			// ForceFullUpdate is returned because both the mesh and the symmetry settings change
			// here; undo reports All.
			return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);

        } // ExecuteInternal


        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// undo the add/remove mesh
			m_removeSymmetry.Undo( SubDExec.ControlMesh );
			// restore the symmetry plane
			SubDExec.SymmetryPlane = m_undoSymmetryPlane;
			// Undo restores the symmetry type to the value before Execute.
			SubDExec.SymmetryType = m_undoSymmetryType;
			UndoTweakTableEdits();

			return GeomOperationTypes.All;
		}
		public override string GetName()
		{
			return CommandLabels.RemoveMirror;
		} 

		#endregion
	}
}
