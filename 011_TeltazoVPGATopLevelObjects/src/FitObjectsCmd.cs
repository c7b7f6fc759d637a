/*
 * Fits a set of selected objects by rotating, uniformly scaling and moving each one, with undo
 * support. The constructor records each object's ID and current placement, in matching order, into
 * two parallel arrays. ExecuteInternal builds one fit transform from the rotation, scale and move
 * properties and applies it to each recorded original placement. RollBack writes those original
 * placements back. Objects are looked up by ID on each pass, and any that can no longer be found
 * are skipped.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
	[Serializable]
	[PersistedContract("psiw.vpgatoplevelobjects.fitobjectscmd", 1)]
	public class FitObjectsCmd : AbstractTopLevelCommand
	{
		/// <summary>
		/// Array of Object's unique ID.  Needed for transform/delta commands.
		/// </summary>
		[PersistedField(1)]
		private IwTArray<Guid> objectIds = new IwTArray<Guid>();

		/// <summary>
		/// Index-aligned with objectIds, so entry i is the placement captured for object i when the
		/// command was constructed.
		/// </summary>
		[PersistedField(2)]
		private IwTArray<IwAxis2Placement> originalPlacements = new IwTArray<IwAxis2Placement>();

		/// <summary>
		/// Multiplied by ExtraScale to give one factor used on all three axes; for example, Scale 2
		/// with ExtraScale 1.5 scales by 3 in X, Y and Z.
		/// </summary>
		[field: PersistedField(3)]
		public double Scale { get; set; }

		/// <summary>
		/// Only the parent-and-objects constructor sets Scale and ExtraScale. If
		/// ExtraScale stays at its default of 0, the fit scale is 0.
		/// </summary>
		[field: PersistedField(4)]
		public double ExtraScale { get; set; }

		[field: PersistedField(5)]
		public Distance XMove { get; set; }

		[field: PersistedField(6)]
		public Distance YMove { get; set; }

		[field: PersistedField(7)]
		public Distance ZMove { get; set; }

		/// <summary>
		/// Added to ZMove in the final translation; ZMove 5 with ZClearance 1 lifts the objects by
		/// 6 units.
		/// </summary>
		[field: PersistedField(8)]
		public Distance ZClearance { get; set; }

		/// <summary>
		/// Rotation angles in degrees, applied about CurrentPlacement.Origin in X, then Y, then Z
		/// order; an angle of exactly zero is skipped.
		/// </summary>
		[field: PersistedField(9)]
		public Double XRotate { get; set; }
		[field: PersistedField(10)]
		public Double YRotate { get; set; }
		[field: PersistedField(11)]
		public Double ZRotate { get; set; }

		/// <summary>
		/// Only its Origin is read here, as the pivot for the rotations, and neither constructor
		/// assigns it.
		/// </summary>
		[field: PersistedField(12)]
		public IwAxis2Placement CurrentPlacement { get; set; }

		[field: PersistedField(13)]
		public IwVector3d ScaleCenter { get; set; }

		public static new String GetCommandName()
		{
			return "Fit Objects To";
		}

		public static new String GetToolTip()
		{
			return "Fit and orient the selected objects to the build volume. [Object Command: requires selected objects]";
		}

		public static new String GetURI24Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/S_FitBuildVolume_32.png";
		}

		public static new String GetURI32Resource()
		{
			return "avares://PowerSurfacingStudio/Resources/S_FitBuildVolume_32.png";
		}

		public override Uri GetURI()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/S_FitBuildVolume_32.png");
		}

		public override String ToString()
		{
			return GetTypeName();
		}

		public FitObjectsCmd(GraphNode parent) : base (parent)
		{
			
		}


		/// <summary>
		/// Starts from a neutral fit with unit scales, zero moves and zero rotations, and records
		/// each object's GUID and placement in input order.
		/// </summary>
		public FitObjectsCmd(GraphNode parent, IwTArray<AbsGeometricObject> originalObjects) : base(parent, originalObjects)
		{
			Scale = 1.0;
			ExtraScale = 1.0;
			XMove = new Distance(0.0);
			YMove = new Distance(0.0);
			ZMove = new Distance(0.0);
			ZClearance = new Distance(0.0);
			XRotate = 0.0;
			YRotate = 0.0;
			ZRotate = 0.0;

			foreach (var item in originalObjects)
			{
				objectIds.Add(item.UniqueGUID);
				originalPlacements.Add(item.NodePlacement);
			}
		}

		#region subclass overrides

		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{
				base.Dispose(disposing);
			}
		}

		public override bool IsEditInPlaceCommand()
		{
			return true;
		}

		/// <summary>
		/// Restores the placement recorded for each object before the base rollback runs; objects
		/// whose ID no longer resolves are left alone.
		/// </summary>
		public override void RollBack()
		{
			for (int objectIndex = 0; objectIndex < objectIds.Size; objectIndex++)
			{
				Guid objectId = objectIds[objectIndex];
				IwAxis2Placement originalPlacement = originalPlacements[objectIndex];

				AbsGeometricObject localGeomObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(objectId);

				if (localGeomObject != null)
				{
					localGeomObject.NodePlacement = originalPlacement;
				}
			}

			base.RollBack();
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// Build the fit transform from the rotation, scale and move settings and apply it
			// to each selected object's original placement
			var rotateTransform = new IwAxis2Placement(false);

			// Rotations accumulate into one placement, so a nonzero X and Z rotation yields X
			// applied first and then Z.
			if (XRotate != 0.0)
			{
				rotateTransform.RotateAboutAxisAtPointDegrees(XRotate, CurrentPlacement.Origin, IwVector3d.UnitX);
			}

			if (YRotate != 0.0)
			{
				rotateTransform.RotateAboutAxisAtPointDegrees(YRotate, CurrentPlacement.Origin, IwVector3d.UnitY);
			}

			if (ZRotate != 0.0)
			{
				rotateTransform.RotateAboutAxisAtPointDegrees(ZRotate, CurrentPlacement.Origin, IwVector3d.UnitZ);
			}

			// Translation in document units; XMove 10, YMove 0, ZMove 5 and ZClearance 1 give the
			// vector (10, 0, 6).
			var totalMove = new IwVector3d(XMove.DistanceInUnits, YMove.DistanceInUnits, ZMove.DistanceInUnits + ZClearance.DistanceInUnits);
			var moveTransform = new IwAxis2Placement(totalMove, IwVector3d.UnitX, IwVector3d.UnitY);

			// Composes rotate, then uniform scale, then move into a single placement; changing
			// this order changes where the scaled objects end up.
			var fitTransform = rotateTransform.TransformAxis2PlacementWithScale(new IwAxis2Placement(false)
			{
				Scale = new IwVector3d(Scale * ExtraScale, Scale * ExtraScale, Scale * ExtraScale)
			}).TransformAxis2PlacementWithScale(moveTransform);

			// Starts from the original placement rather than the current one, so executing again
			// does not compound the fit.
			for (int objectIndex = 0; objectIndex < objectIds.Size; objectIndex++)
			{
				Guid objectId = objectIds[objectIndex];
				IwAxis2Placement originalPlacement = originalPlacements[objectIndex];

				AbsGeometricObject localGeomObject = Global.OpenContext.GraphicObjContainer.GetNodeFromId(objectId);

				if (localGeomObject != null)
				{
					localGeomObject.NodePlacement = originalPlacement.TransformAxis2PlacementWithScale(fitTransform);
				}
			}

			return new GeomCommandExecutionResult(GeomOperationTypes.Geometry |
												  GeomOperationTypes.Geometry |
												  GeomOperationTypes.GraphicalChangeOnly |
												  GeomOperationTypes.None);
		}

		public override String GetTypeName()
		{
			return "Fit Objects To";
		}
		#endregion
	}
}
