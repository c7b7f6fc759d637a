/*
 * Constrains the selected vertices to open edges of the reference mesh and, when the executive is
 * constrained to reference geometry, snaps them onto those edges. Both steps run as operations
 * kept in persisted fields, which UndoInternal reverses in the opposite order and Dispose
 * releases.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SubCommands
{
	[PersistedContract("psiw.subcommands.toposetreferencemeshedgeconstraint", 1)]
	[Serializable]
	public class TopoSetReferenceMeshEdgeConstraint : SubDCommand
	{
		[PersistedField(1)]
		private IwConstraintToOpenMeshEdgePMO m_setConstraintMeshEdgeCMD;

		[PersistedField(2)]
		private IwMoveVerticesPMO m_moveVertsPMO;

		public TopoSetReferenceMeshEdgeConstraint(SubDExecutive executive) : base(executive)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (!base.IsDisposed)
			{
				if (disposing)
				{
					if (m_setConstraintMeshEdgeCMD != null) { m_setConstraintMeshEdgeCMD.Dispose(); }
					if (m_moveVertsPMO != null) { m_moveVertsPMO.Dispose(); }
				}
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Skips vertices with no EdgeList and keys each other vertex by its EdgeList with a zero
		/// offset. The move operation runs, then the executive snaps the same vertices. Two
		/// vertices sharing one EdgeList make Dictionary.Add throw.
		/// </summary>
		public static void SnapVerticesToOpenMeshEdge(IwTArray<IwPolyVertex> vertices, SubDExecutive inputSubDExec, out IwMoveVerticesPMO newMoveVertPMO)
		{
			Dictionary<IwPolyEdge, IwVector3d> vSelect = new();
			for (int i = 0; i < vertices.Size; ++i)
			{
				IwPolyVertex v = vertices[i];
				if (v.EdgeList == null) { continue; }
				vSelect.Add(v.EdgeList, new IwVector3d(0, 0, 0));
			}
			newMoveVertPMO = new IwMoveVerticesPMO(vSelect, false);
			newMoveVertPMO.ExecuteCommand(inputSubDExec.ControlMesh);
			inputSubDExec.SnapVerticesToOpenMeshEdges(vSelect);
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			SubDExec.Invalidate(ValidationTypes.None);
			SubDExec.Invalidate(ValidationTypes.Geometry);
			// Read before any operation runs. The constraint and snap steps are decided
			// separately, so a snap can happen with no constraint operation when reference
			// geometry is absent.
			bool constrainToReference = SubDExec.IsConstrainedToReferenceGeometry;
			IwTArray<IwPolyVertex> vertices = SubDExec.CurrentSelection.GetPolyVertices();
			if (SubDExec.ReferenceGeometry != null)
			{
				m_setConstraintMeshEdgeCMD = new IwConstraintToOpenMeshEdgePMO(vertices);
				m_setConstraintMeshEdgeCMD.ExecuteCommand(SubDExec.ControlMesh);
			}
			if (constrainToReference)
			{
				IwMoveVerticesPMO newMoveVertPMO;
				SnapVerticesToOpenMeshEdge(vertices, SubDExec, out newMoveVertPMO);
				m_moveVertsPMO = newMoveVertPMO;
			}
			return new GeomCommandExecutionResult(GeomOperationTypes.Error);
		}

		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// The snap is reverted before the constraint; either field may be null when its step
			// was skipped.
			if (m_moveVertsPMO != null) { m_moveVertsPMO.Undo(SubDExec.ControlMesh); }
			if (m_setConstraintMeshEdgeCMD != null)
			{
				m_setConstraintMeshEdgeCMD.Undo(SubDExec.ControlMesh);
			}
			return GeomOperationTypes.Topology | GeomOperationTypes.Geometry;
		}

		public override string GetName()
		{
			return "To Mesh Edge";
		}
	}
}
