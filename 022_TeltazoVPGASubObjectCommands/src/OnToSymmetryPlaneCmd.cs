/*
 * Moves the selected SubD vertices onto the executive's symmetry plane. Each vertex not already
 * flagged is flagged as on the plane and offset to its projection onto the plane through the plane
 * origin along its Z axis. When no vertices are selected, the start vertex of each selected edge
 * is handled the same way. All offsets go to one move-vertices operation that is kept for undo;
 * undo first clears the flags by stored unique id and then reverses that move.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Local class to put selected SubD Vertexes on the mirror
	/// plane.
	/// </summary>
	[Serializable]
	public class OnToSymmetryPlaneCmd : SubDCommand
	{
		#region publicFunctions
		public OnToSymmetryPlaneCmd( SubDExecutive executive ) : base( executive )
		{ }

		#endregion

		#region privateData

		private IwMoveVerticesPMO m_moveVerticesPMO;
		/// <summary>
		/// Unique ids of the vertices this command flagged, in the order they were processed.
		/// </summary>
		private readonly IwTArray<int> m_undoUniqueIDs = new IwTArray<int>();

		#endregion

		#region protectedMethods

		protected override void Dispose( bool disposing )
		{
			if ( !disposed )
			{
				if ( disposing )
				{
					if ( m_moveVerticesPMO != null )
						m_moveVerticesPMO.Dispose();
					if ( (m_undoUniqueIDs != null ) && ( m_undoUniqueIDs != null ) )
                        m_undoUniqueIDs.Dispose();
				}
				base.Dispose( disposing );
			}
		}

		public override AbstractSubObjectCommand Copy()
		{
			return new OnToSymmetryPlaneCmd( SubDExec );
		}
        #endregion
		#region internal operations

        protected override GeomCommandExecutionResult ExecuteInternal()
		{
            IwPolyBrep controlMesh =   SubDExec.ControlMesh;
            
            IwAxis2Placement symPlane = SubDExec.SymmetryPlane;

			//// This command should not null the selection after moving

			IwTArray<IwPolyVertex> selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();
			// Keys are edges that identify the vertex to move: FirstPolyEdge in the vertex path,
			// or the selected edge in the edge path. Values are the projected point minus the
			// current point.
			var newPointLocations =
				new Dictionary<IwPolyEdge, IwVector3d>();
			IwVector3d projectedPoint = new IwVector3d();
			foreach ( IwPolyVertex polyVertex in  selectedVertices)
			{
				// Skip vertices that are already on the symmetry plane
				if ( polyVertex.IsOnSymmetryZPlane )
					continue;
				// The flag is set before the entry is added. A vertex reached a second time is
				// therefore skipped, and it cannot add a duplicate dictionary key.
				polyVertex.IsOnSymmetryZPlane = true;
				m_undoUniqueIDs.Add( polyVertex.UniqueId );
		
				IwGeometryUtilities.PointProjectToPlane( polyVertex.Point, symPlane.Origin, symPlane.ZAxis,
                      ref projectedPoint );
				// Example: a point at z = 3, with the plane through the origin and its Z axis
				// along world Z, projects to z = 0 and gets an offset of (0, 0, -3).
				newPointLocations.Add( polyVertex.FirstPolyEdge, projectedPoint - polyVertex.Point );
			}
			// Selected edges are used only when the selection holds no vertices.
			if ( selectedVertices.Size == 0 )
			{
				var selectedEdges = SubDExec.CurrentSelection.GetPolyEdges();
				foreach (IwPolyEdge polyEdge in selectedEdges)
				{
					// Two edges that share a start vertex add it only once, because the first edge
					// sets its flag.
					if (polyEdge.StartVertex.IsOnSymmetryZPlane)
						continue;
					polyEdge.StartVertex.IsOnSymmetryZPlane = true;
					m_undoUniqueIDs.Add( polyEdge.StartVertex.UniqueId );
 

					IwGeometryUtilities.PointProjectToPlane( polyEdge.StartVertex.Point, symPlane.Origin, symPlane.ZAxis,
                        ref projectedPoint );
					newPointLocations.Add( polyEdge, projectedPoint - polyEdge.StartVertex.Point );
				}
			}

			// The operation is created even when nothing needs to move, so UndoInternal always has
			// an operation to reverse.
			m_moveVerticesPMO = new IwMoveVerticesPMO( newPointLocations );
			m_moveVerticesPMO.ExecuteCommand( SubDExec.ControlMesh );

			return new GeomCommandExecutionResult(GeomOperationTypes.All);

        } 

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			for ( int i = 0; i < m_undoUniqueIDs.Size; i++ )
			{
				IwPolyVertex vertex = SubDExec.ControlMesh.IDMappersGetPolyVertex( m_undoUniqueIDs[i] );
				vertex.IsOnSymmetryZPlane = false;
			}
			// undo the movement
			m_moveVerticesPMO.Undo( SubDExec.ControlMesh );

			return GeomOperationTypes.All;
		}
		public override string GetName()
		{
			return CommandLabels.OnMirror; 
		}

 		#endregion

    }
}
