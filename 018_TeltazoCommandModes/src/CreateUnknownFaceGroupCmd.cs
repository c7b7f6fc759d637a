/*
 * Creates a face group of the command's "Undefined" type from the current mesh selection.
 * ExecuteInternal requires at least 10 selected ids and shifts them to zero-based. It builds an
 * IwCreateUnknownRegionMO on the first run, executes it on the mesh and stores the resulting group
 * GUID. UndoInternal reverses that object on the same mesh.
 */
using static Teltazo.SubCommands.CommandStack;
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes
{
	[Serializable]
	[PersistedContract("psiw.commandmodes.createunknownfacegroupcmd", 1)]
	public class CreateUnknownFaceGroupCmd : AbstractDeviationFaceGroupCmd
	{
		public static string GetToolTip()
		{
			return "Create a face group using the current selection.";
		}

		public static string GetCommandName()
		{
			return "Undefined";
		}

		public static string GetURI24Resource()
		{
			return @"avares://PowerSurfacingStudio/Resources/Mesh/Unknown_Surface_24.png";
		}

		public static string GetURI32Resource()
		{
			return @"avares://PowerSurfacingStudio/Resources/Mesh/Unknown_Surface_32.png";
		}

		public override Uri GetURI()
		{
			return new Uri(GetURI24Resource());
		}

		public override string GetTypeName()
		{
			return GetCommandName();
		}

		/// <summary>
		/// Typed view of the inherited CreateFaceGroupMO slot; null when the slot is empty or holds
		/// another type.
		/// </summary>
		public IwCreateUnknownRegionMO CreateUnknownRegionCMD
		{
			get { return CreateFaceGroupMO as IwCreateUnknownRegionMO; }
			set { CreateFaceGroupMO = value; }
		}

		public CreateUnknownFaceGroupCmd(GraphNode executive)
			: base(executive)
		{
		}

		/// <summary>
		/// Guarded by IsDisposed so a second call does nothing; the mesh is invalidated only on an
		/// explicit dispose.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (IsDisposed == false)
			{
				if (disposing)
				{
					MeshObject?.Invalidate(ValidationTypes.None);
				}

				base.Dispose(disposing);
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			var sels = MeshObject.MeshExec.CurrentSelection.GetSelectedIds();
			if (sels.Size < 10)
			{
				return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.All | GeomOperationTypes.None);
			}

			//the region command needs these to be zero based
			for (int selIndex = 0; selIndex < sels.Size; selIndex++)
			{
				// Shifts in place, so ids 1, 2, 3 become 0, 1, 2. This mutates the array returned
				// by GetSelectedIds.
				sels[selIndex] = sels[selIndex] - 1;
			}

			// The region object is built once, with the face list from that first run; later runs
			// execute the existing object again.
			if (CreateUnknownRegionCMD == null)
			{
				CreateUnknownRegionCMD = new IwCreateUnknownRegionMO(sels);
				CreateUnknownRegionCMD.ResultingFaceGroupGuid = FaceGroupGUID;
			}

			CreateUnknownRegionCMD.ExecuteCommand(MeshObject.MeshExec.Mesh);
			FaceGroupGUID = CreateUnknownRegionCMD.ResultingFaceGroupGuid;
			return new GeomCommandExecutionResult(GeomOperationTypes.None);
		}

		/// <summary>
		/// Undoes the region object on the mesh, or does nothing if it was never created.
		/// </summary>
		public override GeomOperationTypes UndoInternal(StackChangeType change = default)
		{
			CreateUnknownRegionCMD?.Undo(MeshObject.MeshExec.Mesh);
			return GeomOperationTypes.None;
		}
	}
}
