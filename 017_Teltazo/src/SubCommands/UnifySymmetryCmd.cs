using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
	/// <summary>
	/// Merges both mirrored halves into a single mesh. The whole control mesh is saved beforehand,
	/// so undo restores it in one step instead of reversing the merge.
	/// </summary>
	[PersistedContract("psiw.subcommands.unifysymmetrycmd", 1), Serializable]
	public class UnifySymmetryCmd : SubDCommand
	{
		public UnifySymmetryCmd(SubDExecutive executive)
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
					if (m_unifySymmetry != null)
					{
						m_unifySymmetry.Dispose();
						m_unifySymmetry = null;
					}

					if (m_savePolyBrep != null)
					{
						m_savePolyBrep.Dispose();
						m_savePolyBrep = null;
					}
				}

				base.Dispose(disposing);
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			//However, we have to set up tweak undo because this resets the tweak table.  Make a UNDO operation to save off the current tweak stuff. pass null for no user interface if
			this.SetupTweakUndo<IwPolyFace>(null);

			//Before I remove, save off the symmetry plane so that I can write it to the undo stream and restore it
			IwPolyBrep poly = SubDExec.ControlMesh;

			m_undoSymmetryPlane = SubDExec.SymmetryPlane;

			// Both the type and the plane are saved because undo must turn mirroring back on
			// exactly as it was.
			m_undoSymmetryType = SubDExec.SymmetryType;

			m_savePolyBrep = new IwSavePolyBrepIntoUNDOStreamPMO();
			// This snapshot has to be taken before the mesh is exploded; it is the only state undo
			// restores from.
			m_savePolyBrep.ExecuteCommand(poly);

			SymmetryDescription sd = SubDExec.GetSymmetryDescription();

			IwSubdivisionTweaker.ExplodeSymmetry(poly, sd, null, SubDExec.LevelOfDetailTweaker);
			// The explode creates new topology, and those new elements need IDs before any later
			// command can map to them.
			poly.IDMappersAssignIDsToNewTopology();

			//Set symmetry type to none
			SubDExec.SymmetryType = IwSymmetryType.NoSymmetry;

			//Clearing the selection in the Execute
			SubDExec.ClearSelection();

			return new GeomCommandExecutionResult(GeomOperationTypes.SubD
				| GeomOperationTypes.ControlAndSubD
				| GeomOperationTypes.Topology
				| GeomOperationTypes.SelectionChange
				| GeomOperationTypes.SelectionChange);
		}

		protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
		{
			m_savePolyBrep.Undo(SubDExec.ControlMesh);

			SubDExec.SymmetryPlane = m_undoSymmetryPlane;

			SubDExec.SymmetryType = m_undoSymmetryType;

			UndoTweakTableEdits();
			return GeomOperationTypes.SubD | GeomOperationTypes.ControlAndSubD;
		}

		public static string GetCommandName()
		{
			return "Unify Mirror";
		}

		public static string GetToolTip()
		{
			return "Unify the mirror by combining both halves of object. [SubD command: requires existing mirror operation.]";
		}

		public static Uri GetURI24Resource()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_UnifyMirror_24.png");
		}

		public static Uri GetURI32Resource()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_UnifyMirror_32.png");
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
			return "Unify Mirror";
		}

		[PersistedField(1)] private IwSymmetryType m_undoSymmetryType;
		[PersistedField(2)] private IwAxis2Placement m_undoSymmetryPlane;
		/// <summary>
		/// This is released on dispose but is never assigned anywhere in this class.
		/// </summary>
		[PersistedField(3)] private IwUnifySymmetryPMO m_unifySymmetry;
		[PersistedField(4)] private IwSavePolyBrepIntoUNDOStreamPMO m_savePolyBrep;
	}
}
