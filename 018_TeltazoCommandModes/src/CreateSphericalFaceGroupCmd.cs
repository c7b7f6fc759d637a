/*
 * Creates and edits a spherical face group on a mesh. ExecuteInternal picks the faces: the
 * existing group's faces on a re-run, otherwise the current selection minus faces owned by other
 * groups. It runs an IwCreateSphericalRegionMO on the mesh and copies the fitted radius, origin
 * and deviations into the parameters. After that, edits flow both ways: UpdateFaceGroupGeometry
 * and UpdateImplicitFromCommand push the parameters into the ImplicitSphere and rebuild its
 * explicit surface and brep, while UpdateCommandFromImplicit copies the sphere back into the
 * parameters. The region object lives in the inherited CreateFaceGroupMO slot, where UndoInternal
 * and Dispose reach it.
 */
using System;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.CommandModes
{
	[Serializable]
	[PersistedContract("psiw.commandmodes.createsphericalfacegroupcmd", 1)]
	public class CreateSphericalFaceGroupCmd : AbstractCreateAnalyticFaceGroupCmd
	{
		#region Parameter Definitions

		/// <summary>
		/// Minimum 0, and snapped the same way as the origin coordinates before it is stored.
		/// </summary>
		[DistanceParam(DistanceUnits.Relative, Title = "Sphere Radius", Default = 0.0, Min = 0, Inc = 0.1)]
		public Distance SphereRadius
		{
			get { return GetValue<Distance>(nameof(SphereRadius)); }
			set
			{
				var radiusInDefs = IwMath.SnapAndTruncate(value.DistanceInUnits);
				var radius = new Distance(radiusInDefs);
				SetValue(nameof(SphereRadius), radius);
			}
		}

		/// <summary>
		/// Read-only in the UI; written from the sphere's MaximumDistanceToSurface once deviations
		/// have been computed.
		/// </summary>
		[DistanceParam(DistanceUnits.Relative, Title = "Max Deviation", Default = 0.0,
				ControlFlags = ParameterControlTypes.ReadOnly)]
		public override Distance MaxDeviation
		{
			get { return GetValue<Distance>(nameof(MaxDeviation)); }
			set { SetValue(nameof(MaxDeviation), value); }
		}

		[DistanceParam(DistanceUnits.Relative, Title = "Average Deviation", Default = 0.0,
				ControlFlags = ParameterControlTypes.ReadOnly)]
		public override Distance AverageDeviation
		{
			get { return GetValue<Distance>(nameof(AverageDeviation)); }
			set { SetValue(nameof(AverageDeviation), value); }
		}

		#endregion Parameter Definitions

		/// <summary>
		/// Typed view of the inherited CreateFaceGroupMO. It yields null when the slot is empty or
		/// holds another kind of object, which is how ExecuteInternal detects a first run.
		/// </summary>
		public IwCreateSphericalRegionMO CreateSphericalRegionCMD
		{
			get { return CreateFaceGroupMO as IwCreateSphericalRegionMO; }
			set { CreateFaceGroupMO = value; }
		}

		public static string GetToolTip()
		{
			return "Create a spherical face group using the current selection.";
		}

		public static string GetCommandName()
		{
			return "Spherical";
		}

		public static string GetURI24Resource()
		{
			return @"avares://PowerSurfacingStudio/Resources/Mesh/Spherical_Region_32.png";
		}

		public static string GetURI32Resource()
		{
			return @"avares://PowerSurfacingStudio/Resources/Mesh/Spherical_Region_32.png";
		}

		public override Uri GetURI()
		{
			return new Uri(GetURI24Resource());
		}

		public override string GetTypeName()
		{
			return GetCommandName();
		}

		public CreateSphericalFaceGroupCmd(GraphNode executive)
				: base(executive)
		{ }

		/// <summary>
		/// The IsDisposed check turns repeated calls into no-ops. The mesh is invalidated and the
		/// region object disposed only on an explicit dispose, while base.Dispose runs in both
		/// cases.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (IsDisposed == false)
			{
				if (disposing)
				{
					MeshObject?.Invalidate(ValidationTypes.None);
					CreateSphericalRegionCMD?.Dispose();
				}

				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Journals the edit around a full geometry rebuild. The conditional Complete allows Begin
		/// to return null.
		/// </summary>
		public void RadiusModified()
		{
			using var diag = DiagnosticTopLevelJournal.Begin(this, "Invoke:RadiusModified");
			UpdateFaceGroupGeometry();
			DiagnosticTopLevelJournal.CompleteExecution(this);
			diag?.Complete(null);
		}

		public void OriginModified()
		{
			using var diag = DiagnosticTopLevelJournal.Begin(this, "Invoke:OriginModified");
			UpdateFaceGroupGeometry();
			DiagnosticTopLevelJournal.CompleteExecution(this);
			diag?.Complete(null);
		}

		/// <summary>
		/// Order matters here. First the origin is refreshed from the related face group, which may
		/// rewrite OriginX, OriginY and OriginZ. Then the parameters are pushed into the sphere and
		/// deviations are computed over the group's faces, and only then are the average and
		/// maximum read back.
		/// </summary>
		public override void UpdateFaceGroupGeometry()
		{
			using var diag = DiagnosticTopLevelJournal.Begin(this, "Invoke:UpdateFaceGroupGeometry");

			var fg = GetMeshFaceGroup();
			var mySphere = fg.ImplicitSurface as ImplicitSphere;

			// in case the needed objects have changed, based on deletes.
			UpdateOriginFromRelatedFG();
			UpdateAxisFromRelatedFG();

			//now the implicit surface will be getting its guidance from the command
			var origin = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
			mySphere.Origin = origin;
			mySphere.Radius = SphereRadius.DistanceInUnits;

			// The next two lines read the average and maximum distances this computation produces
			// for the group's faces.
			MeshObject.Mesh.ComputeImplicitSurfaceDeviations(mySphere, fg.FacesInGroup);

			AverageDeviation = new Distance(mySphere.AverageDistanceToSurface);
			MaxDeviation = new Distance(mySphere.MaximumDistanceToSurface);

			// The explicit surface is rebuilt before the child face-group object regenerates its
			// brep from it.
			mySphere.CreateExplicitSurface();
			GetSingleChild<VPGAMeshFaceGroupObject>()?.UpdateBrepFromImplicitSurface();
			base.UpdateFaceGroupGeometry();

			DiagnosticTopLevelJournal.CompleteExecution(this);
			diag?.Complete(null);
		}

		/// <summary>
		/// Reverse of UpdateImplicitFromCommand. It copies the sphere into the parameters through
		/// the snapping setters and derives draft and rotation from the sphere axis.
		/// </summary>
		public override void UpdateCommandFromImplicit()
		{
			var mySphere = ImplicitSurfaceOfMFG as ImplicitSphere;

			SphereRadius = new Distance(mySphere.Radius);
			var origin = mySphere.Origin;

			AverageDeviation = new Distance(mySphere.AverageDistanceToSurface);
			MaxDeviation = new Distance(mySphere.MaximumDistanceToSurface);

			SetDraftAndRotationFromAxis(mySphere.Axis);

			OriginX = new Distance(origin.x);
			OriginY = new Distance(origin.y);
			OriginZ = new Distance(origin.z);

			mySphere.CreateExplicitSurface();
			FaceGroupObject.UpdateBrepFromImplicitSurface();
		}

		/// <summary>
		/// Unlike UpdateFaceGroupGeometry, this neither refreshes from the related face group nor
		/// recomputes deviations. It only pushes origin and radius into the sphere and rebuilds the
		/// surface and brep.
		/// </summary>
		public override void UpdateImplicitFromCommand()
		{
			using var diag = DiagnosticTopLevelJournal.Begin(this, "Invoke:UpdateImplicitFromCommand");

			var mySphere = ImplicitSurfaceOfMFG as ImplicitSphere;
			var origin = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
			mySphere.Origin = origin;
			mySphere.Radius = SphereRadius.DistanceInUnits;
			mySphere.CreateExplicitSurface();

			FaceGroupObject.UpdateBrepFromImplicitSurface();

			DiagnosticTopLevelJournal.CompleteExecution(this);
			diag?.Complete(null);
		}

		/// <summary>
		/// Returns early without creating anything when fewer than 10 faces are available, for
		/// example a 9-face selection. It also returns early if the resulting group's implicit
		/// surface is not an ImplicitSphere; the finally block still runs in that case.
		/// </summary>
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			IwTArray<int> sels = null;

			//check to see if the MO already exists - if so, use it to get the sel set of the original sphere -- this is used
			//if the user changes the Related FG and recalculates - to get back the original sphere.
			if (CreateSphericalRegionCMD != null)
			{
				// The lookup uses the GUID stored on the region object. If that group no longer
				// exists, sels stays null and the current selection is used instead.
				var resDescr = CreateSphericalRegionCMD.ResultingFaceGroupGuid;
				var fg = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(resDescr);
				if (fg != null)
					sels = new IwTArray<int>(fg.FacesInGroup);
			}

			if (sels == null)
			{
				var selectedIds = MeshObject.MeshExec.CurrentSelection.GetSelectedIds();
				// Faces already in other groups are dropped before the 10-face check. A 12-face
				// selection with 4 faces in another group therefore fails it.
				sels = RemoveFacesFromOtherFaceGroups(selectedIds);
			}

			if (sels.Size < 10)
			{
				return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.All | GeomOperationTypes.None);
			}


			if (CreateSphericalRegionCMD == null)
			{
				// Only the first creation silences property notifications while the parameters are
				// filled in; the finally block turns them back on.
				DisablePropertyChangeNotification = true;
			}

			try
			{
				//here is the case where we make the sphere with the directive to align with x/y/z as the md circle says too - depending
				//on which one is more parallel. The details of the implementation are here.
				if (CreateSphericalRegionCMD == null)
				{
					CreateSphericalRegionCMD = new IwCreateSphericalRegionMO(sels, null, 0);
					CreateSphericalRegionCMD.ResultingFaceGroupGuid = FaceGroupGUID;
				}

				// The snap angle is reset to 0 on every run, including re-runs of an existing
				// region object.
				CreateSphericalRegionCMD.SnapAngle = 0;
				CreateSphericalRegionCMD.ExecuteCommand(MeshObject.MeshExec.Mesh);
				FaceGroupGUID = CreateSphericalRegionCMD.ResultingFaceGroupGuid;
				var fg = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(FaceGroupGUID);
				if (fg != null)
				{
					if (fg.ImplicitSurface is not ImplicitSphere mySphere)
					{
						return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.All | GeomOperationTypes.None);
					}

					var axis = mySphere.Axis;

					//draft and rotation only make sense if sphere has a sensical axis - we set OK defaults here.
					DraftAngle = new Angle(AngleUnits.Degrees, 90.0);
					RotationAngle = new Angle(AngleUnits.Degrees, 0.0);


					SphereRadius = new Distance(mySphere.Radius);
					var origin = mySphere.Origin;
					OriginX = new Distance(origin.x);
					OriginY = new Distance(origin.y);
					OriginZ = new Distance(origin.z);
					MaxDeviation = new Distance(mySphere.MaximumDistanceToSurface);
					AverageDeviation = new Distance(mySphere.AverageDistanceToSurface);
					UpdateFaceGroupGeometry();
				}
			}
			finally
			{
				DisablePropertyChangeNotification = false;
				MaxDeviation = new Distance(MaxDeviation.DistanceInUnits);
				//so that the "did offset notify" or "did angle notify" is invoked below. This guarantees the
				//model to be updated one more time after this. The array management is already done by the execute command above. 
			}

			// Reached only after the region object exists, so the GUID here always comes from it.
			FaceGroupGUID = CreateSphericalRegionCMD.ResultingFaceGroupGuid;
			return new GeomCommandExecutionResult(GeomOperationTypes.None);
		}

		/// <summary>
		/// Undoes the region object on the mesh; when no region object exists, nothing is undone.
		/// </summary>
		public override GeomOperationTypes UndoInternal(StackChangeType change = default)
		{
			CreateSphericalRegionCMD?.Undo(MeshObject.MeshExec.Mesh);
			return GeomOperationTypes.None;
		}
	}
}
