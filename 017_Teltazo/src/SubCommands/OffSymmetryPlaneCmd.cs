/*
 * Undoable SubD command that clears the symmetry Z plane flag on the selected control mesh
 * vertices without moving them. Only vertices that had the flag set are changed, and their
 * UniqueId values go into the persisted m_undoUniqueIDs list. Undo looks each id up in the control
 * mesh and sets the flag back. Execute and undo both report SubD and ControlAndSubD as the kinds
 * of change made.
 */
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SubCommands
{
	[PersistedContract("psiw.subcommands.offsymmetryplanecmd", 1), Serializable]
	public class OffSymmetryPlaneCmd : SubDCommand
	{
		public OffSymmetryPlaneCmd(SubDExecutive executive)
			:
			base(executive)
		{

		}

		/// <summary>
		/// The guard on IsDisposed makes a second call a no-op; the id list is released only on
		/// explicit disposal, before the base class runs.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{
				if (disposing)
				{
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
			foreach (IwPolyVertex polyVertex in selVertices)
			{
				// Vertices already off the plane are skipped, so they are not recorded and undo
				// never turns their flag on.
				if (polyVertex.IsOnSymmetryZPlane)
				{
					polyVertex.IsOnSymmetryZPlane = false;
					m_undoUniqueIDs.Add(polyVertex.UniqueId);
				}
			}

			return new GeomCommandExecutionResult(GeomOperationTypes.SubD | GeomOperationTypes.ControlAndSubD);
		}

		protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
		{
			// Vertices are found by unique id instead of held references, so undo depends on those
			// ids still resolving in the current control mesh.
			for (int i=0; i< m_undoUniqueIDs.Size; i++)
			{
				SubDExec.ControlMesh.IDMappersGetPolyVertex(m_undoUniqueIDs[i]).IsOnSymmetryZPlane = true;
			}

			return GeomOperationTypes.SubD | GeomOperationTypes.ControlAndSubD;
		}

		public static string GetCommandName()
		{
			return "Off Mirror";
		}

		public static string GetToolTip()
		{
			return "Remove elements from mirror plane constraint.  [SubD command: requires selected edges, faces or vertices and active mirror operation.]";
		}

		public static Uri GetURI24Resource()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_OffMirror_24.png");
		}

		public static Uri GetURI32Resource()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_OffMirror_32.png");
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
			return "Off Mirror";
		}

		/// <summary>
		/// Ids of the vertices whose flag this command cleared; it is persisted as field 1 so undo
		/// can still run after the command is reloaded.
		/// </summary>
		[PersistedField(1)] private IwTArray<int> m_undoUniqueIDs = new IwTArray<int>();
	}
}
