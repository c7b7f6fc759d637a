using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SubCommands
{
	/// <summary>
	/// Drops the mirrored half and keeps the original half, with undo support for the mesh, the
	/// mirror plane and the tweak table.
	/// </summary>
	[PersistedContract("psiw.subcommands.removesymmetrycmd", 2), Serializable]
	public class RemoveSymmetryCmd : SubDCommand
	{
		public RemoveSymmetryCmd(SubDExecutive executive)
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
					if (m_removeSymmetry != null)
					{
						m_removeSymmetry.Dispose();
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

			// The plane is stored before removal so that undo can put it back and so it goes to
			// the undo stream.
			m_undoSymmetryPlane = SubDExec.SymmetryPlane;
			m_undoSymmetryType = SubDExec.SymmetryType;

			//Second, perform the command
			m_removeSymmetry = new IwRemoveSymmetryPMO(m_undoSymmetryPlane);
			m_removeSymmetry.ExecuteCommand(poly);

			// The symmetry type is cleared only after the removal has used the plane.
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
			m_removeSymmetry.Undo(SubDExec.ControlMesh);
			// The plane and the symmetry type are put back, so undo turns mirroring back on.
			SubDExec.SymmetryPlane = m_undoSymmetryPlane; 
			SubDExec.SymmetryType = m_undoSymmetryType;

			// This must run after the mesh is undone, because execution reset the tweak table.
			UndoTweakTableEdits();
			return GeomOperationTypes.SubD | GeomOperationTypes.ControlAndSubD;
		}

		public static string GetCommandName()
		{
			return "Remove Mirror";
		}

		public static string GetToolTip()
		{
			return "Remove mirror and keep only the original half. [SubD command: requires active mirror command.]";
		}

		public static Uri GetURI24Resource()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_RemoveMirror_24.png");
		}

		public static Uri GetURI32Resource()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_RemoveMirror_32.png");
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
			return "Remove Mirror";
		}

		[PersistedField(1)] private IwAxis2Placement m_undoSymmetryPlane;
		[PersistedField(2)] private IwRemoveSymmetryPMO m_removeSymmetry;
		[PersistedField(3, "0", SinceVersion = 2)] private IwSymmetryType m_undoSymmetryType;
	}
}
