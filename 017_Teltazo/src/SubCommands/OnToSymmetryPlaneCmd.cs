/*
 * Undoable SubD command that constrains the selected control mesh vertices to the symmetry plane.
 * It sets the flag on each selected vertex that lacks it, records its id, and computes the offset
 * that takes the vertex to its projection on the plane. The plane is given by SymmetryPlane's
 * origin and Z axis. All offsets go into one IwMoveVerticesPMO, which moves the vertices and is
 * kept for undo. Undo clears the flags by id first, then reverses the move.
 */
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
	[PersistedContract("psiw.subcommands.ontosymmetryplanecmd", 1),Serializable]
	public class OnToSymmetryPlaneCmd : SubDCommand
	{
		public OnToSymmetryPlaneCmd(SubDExecutive executive)
			:
			base(executive)
		{

		}

		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{
				if (disposing)
				{
					if (m_moveVerticesPMO != null)
					{
						m_moveVerticesPMO.Dispose();
					}

					if (m_undoUniqueIDs != null)
					{
						m_undoUniqueIDs.Dispose();
					}
				}

				base.Dispose(disposing);
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			IwPolyBrep polyBrep = SubDExec.ControlMesh;
			IwTArray<IwPolyVertex> selVertices = SubDExec.CurrentSelection.GetPolyVertices();
			Dictionary<IwPolyEdge, IwVector3d> edgeMovementVectors = new Dictionary<IwPolyEdge, IwVector3d>();
			IwVector3d projectedPoint = new IwVector3d();
			foreach (IwPolyVertex polyVertex in selVertices)
			{
				// Vertices already on the plane are neither recorded nor moved.
				if (!polyVertex.IsOnSymmetryZPlane)
				{
					polyVertex.IsOnSymmetryZPlane = true;
					m_undoUniqueIDs.Add(polyVertex.UniqueId);
					// The offset stored next is the projected point minus the current point: if
					// the point is (2,3,5) and its projection is (2,3,0), the vector is (0,0,-5).
					IwGeometryUtilities.PointProjectToPlane(polyVertex.Point, SubDExec.SymmetryPlane.Origin, SubDExec.SymmetryPlane.ZAxis, out projectedPoint);
					// The move operation takes offsets keyed by an edge of the vertex, so the
					// vertex's first edge is the key.
					edgeMovementVectors.Add(polyVertex.FirstPolyEdge, projectedPoint - polyVertex.Point);
				}
			}

			// The move operation is created even when no vertex changed, with an empty dictionary,
			// so UndoInternal always has an operation to undo.
			m_moveVerticesPMO = new IwMoveVerticesPMO(edgeMovementVectors);
			m_moveVerticesPMO.ExecuteCommand(SubDExec.ControlMesh);

			return new GeomCommandExecutionResult(GeomOperationTypes.SubD | GeomOperationTypes.ControlAndSubD);
		}

		protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
		{
			for (int i=0; i< m_undoUniqueIDs.Size; i++)
			{
				SubDExec.ControlMesh.IDMappersGetPolyVertex(m_undoUniqueIDs[i]).IsOnSymmetryZPlane = false;
			}
			// This runs after the flags are restored, and puts the moved vertices back through the
			// recorded operation.
			m_moveVerticesPMO.Undo(SubDExec.ControlMesh);

			// Return result
			return GeomOperationTypes.SubD | GeomOperationTypes.ControlAndSubD;
		}

		public static string GetCommandName()
		{
			return "On Mirror";
		}

		public static string GetToolTip()
		{
			return "Constrain additional elements to mirror plane.  [SubD command: requires selected edges, faces or vertices and active mirror operation.]";
		}

		public static Uri GetURI24Resource()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_OnMirror_24.png");
		}

		public static Uri GetURI32Resource()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_OnMirror_32.png");
		}

		public override string GetTypeName()
		{
			return GetCommandName();
		}

		public override Uri GetURI()
		{
			return GetURI32Resource();
		}

		public override string GetName()
		{
			return "On Mirror";
		}

		/// <summary>
		/// Persisted so a reloaded command can still reverse the vertex move.
		/// </summary>
		[PersistedField(1)] private IwMoveVerticesPMO m_moveVerticesPMO;
		[PersistedField(2)] private IwTArray<int> m_undoUniqueIDs = new IwTArray<int>();
	}
}
