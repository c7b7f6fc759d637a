/*
 * Clears the on-symmetry-plane flag from the selected SubD control-mesh vertices that carry it,
 * without moving any geometry. ExecuteInternal records the unique id of each vertex it changes.
 * UndoInternal looks each id up on the executive's current control mesh and sets the flag back, so
 * undo touches only the vertices this command altered.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Local class to toggle off selected SubD Vertexes that are on the 
	/// mirror plane.
	/// </summary>
	[Serializable]
	public class OffSymmetryPlaneCmd : SubDCommand
	{
		#region publicFunctions
		public OffSymmetryPlaneCmd( SubDExecutive executive )
			: base( executive )
		{ }

		#endregion

		#region privateData

		/// <summary>
		/// Unique ids of the vertices whose flag Execute cleared. Vertices already off the plane
		/// are skipped, so they are never listed.
		/// </summary>
		private readonly IwTArray<int> m_undoUniqueIDs = new IwTArray<int>();

		#endregion

		#region protectedMethods

		protected override void Dispose( bool disposing )
		{
			if ( !disposed )
			{
				if ( disposing && (m_undoUniqueIDs != null ) )
						m_undoUniqueIDs.Dispose(); 
				base.Dispose( disposing );
			}
		}


		public override AbstractSubObjectCommand Copy()
		{
			// The copy starts with an empty id list and shares only the executive.
			return new OffSymmetryPlaneCmd( SubDExec );
		}

		#endregion

		#region internal operations


        protected override GeomCommandExecutionResult ExecuteInternal()
		{
            IwPolyBrep controlMesh  =  SubDExec.ControlMesh;
			//// This command should not null the selection after moving

			IwTArray<IwPolyVertex> selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();
			foreach ( IwPolyVertex polyVertex in selectedVertices )
			{
				// Skip vertices that are not on the symmetry plane
				if ( !polyVertex.IsOnSymmetryZPlane )
					continue;
				polyVertex.IsOnSymmetryZPlane = false;
				m_undoUniqueIDs.Add( polyVertex.UniqueId );
			}

			// Returns All even when no selected vertex was on the plane.
			return new GeomCommandExecutionResult(GeomOperationTypes.All);

        } 

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			for ( int i = 0; i < m_undoUniqueIDs.Size; i++ )
			{
				IwPolyVertex vertex = SubDExec.ControlMesh.IDMappersGetPolyVertex( m_undoUniqueIDs[i] );
				vertex.IsOnSymmetryZPlane = true;
			}

			return GeomOperationTypes.All;
		}
		public override string GetName()
		{
			return CommandLabels.OffMirror;
		}

		#endregion
	}
}
