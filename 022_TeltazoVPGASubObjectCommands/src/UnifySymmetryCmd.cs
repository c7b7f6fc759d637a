/*
 * Applies ExplodeSymmetry to the SubD control mesh and then switches symmetry off and clears the
 * selection. The whole mesh is first saved into the undo stream, and the previous plane and type
 * are recorded. Undo restores the saved mesh, the plane and type, and the tweak-table edits, so it
 * depends on state that only Execute fills in.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Local Command to Unify the symmetry
	/// </summary>
	[Serializable]
	public class UnifySymmetryCmd : SubDCommand
	{
		#region publicFunctions

		public UnifySymmetryCmd( SubDExecutive executive ) : base( executive )
		{ }

		#endregion
		#region protectedMethods

		protected override void Dispose( bool disposing )
		{
			if ( !disposed )
			{
				if ( disposing )
				{
					if ( m_unifySymmetry != null)
					{
						m_unifySymmetry.Dispose();
						// Fields are nulled after disposal so the command holds no reference to
						// released objects.
						m_unifySymmetry = null;
					}
					if ( m_savePolyBrep != null )
					{
						m_savePolyBrep.Dispose();
						m_savePolyBrep = null;
					}
				}
				base.Dispose( disposing );
			}
		}

		public override AbstractSubObjectCommand Copy()
		{
			// The copy takes the saved plane and type but not the saved mesh or the explode
			// operation.
			return new UnifySymmetryCmd( SubDExec )
			{
				m_undoSymmetryPlane = m_undoSymmetryPlane,
				m_undoSymmetryType = m_undoSymmetryType
			};
		}

		#endregion

		#region privateData

		private IwSymmetryType m_undoSymmetryType;
		private IwAxis2Placement m_undoSymmetryPlane;
		private IwUnifySymmetryPMO m_unifySymmetry;
		private IwSavePolyBrepIntoUNDOStreamPMO m_savePolyBrep;

		#endregion

		#region internal operations

		
        protected override GeomCommandExecutionResult ExecuteInternal()
		{
			SetupTweakUndo<IwPolyFace>( null );
			IwPolyBrep controlMesh =  SubDExec.ControlMesh;
			// Save the previous symmetry plane
			m_undoSymmetryPlane = SubDExec.SymmetryPlane;
			m_undoSymmetryType = SubDExec.SymmetryType;

			//// Save the current state of the mesh before proceeding
			m_savePolyBrep = new IwSavePolyBrepIntoUNDOStreamPMO();
			// ExplodeSymmetry below is not wrapped in an undoable operation of its own. This
			// snapshot of the whole mesh is what UndoInternal restores.
			m_savePolyBrep.ExecuteCommand( controlMesh );

			SymmetryDescription symInfo = SubDExec.GetSymmetryDescription();
			IwSubdivisionTweaker.ExplodeSymmetry( controlMesh, symInfo, null,
				SubDExec.LevelOfDetailTweaker );

			SubDExec.SymmetryType = IwSymmetryType.No;
			SubDExec.ClearSelection();
			return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);

        } // ExecuteInternal


        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// undo the add/remove mesh
			m_savePolyBrep.Undo( SubDExec.ControlMesh );
			// restore the symmetry plane
			SubDExec.SymmetryPlane = m_undoSymmetryPlane;
			SubDExec.SymmetryType = m_undoSymmetryType;
			UndoTweakTableEdits();

			return GeomOperationTypes.All;
		}
		public override string GetName()
		{
			return CommandLabels.UnifyMirror;
		} 

		#endregion
	}
}
