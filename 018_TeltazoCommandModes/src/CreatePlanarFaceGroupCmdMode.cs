/*
 * Drives the creation or editing of a planar face group on a mesh. BeginMode either adopts an
 * existing command, subscribing to its property changes and keeping a copy, or builds a new one
 * through SendMeshCommand, which sends the command and refreshes the displayed face group. Two
 * transform gizmos sit at the min and max corners of the plane's UV domain. Dragging either one
 * calls UpdatePlanarRegionGizmos, which rebuilds the domain around the dragged point, regenerates
 * the surface and re-snaps both gizmos. Command property changes are routed through
 * OnCommandPropChange, and EndMode unsubscribes from them.
 */
using System;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
	public class CreatePlanarFaceGroupCmdMode : AbstractCreateFaceGroupCmdMode<CreatePlanarFaceGroupCmd>
	{
		private TransformGizmo PlanarRegionMaxGizmo { get; set; }

		private TransformGizmo PlanarRegionMinGizmo { get; set; }

		public CreatePlanarFaceGroupCmdMode()
			: base(null)
		{
		}

		public CreatePlanarFaceGroupCmdMode(CreatePlanarFaceGroupCmd cmd)
			: base(cmd)
		{
		}

		/// <summary>
		/// Only pops this mode from the controller and repaints; no command work happens here.
		/// </summary>
		public override void Accept()
		{
			Global.CommandModeController.PopCommandMode(false, false);
			Global.RepaintAllViews();
		}

		public override void CreateGizmos()
		{
			// Both gizmos share one update callback and the same begin and end events, with their
			// rotation and scale handles hidden.
			PlanarRegionMaxGizmo = new TransformGizmo("ConstructionMaxPlane", Global.OpenContext.GizmoObjContainer, MeshObject, this, UpdatePlanarRegionGizmos);
			PlanarRegionMaxGizmo.DisableOrientationUpdate = true;
			PlanarRegionMaxGizmo.RadiusScale = 0.75;
			PlanarRegionMaxGizmo.GizmoOnBeginEvent += BeginTransformEvent;
			PlanarRegionMaxGizmo.GizmoOnEndEvent += EndTransformEvent;
			PlanarRegionMaxGizmo.displayRotation = false;
			PlanarRegionMaxGizmo.displayScale = false;
			PlanarRegionMinGizmo = new TransformGizmo("ConstructionMinPlane", Global.OpenContext.GizmoObjContainer, MeshObject, this, UpdatePlanarRegionGizmos);
			PlanarRegionMinGizmo.RadiusScale = 0.75;
			PlanarRegionMinGizmo.DisableOrientationUpdate = true;
			PlanarRegionMinGizmo.GizmoOnBeginEvent += BeginTransformEvent;
			PlanarRegionMinGizmo.GizmoOnEndEvent += EndTransformEvent;
			PlanarRegionMinGizmo.displayRotation = false;
			PlanarRegionMinGizmo.displayScale = false;
			SnapGizmoPlacements();
		}

		public virtual void UpdatePlanarRegionGizmos(object node, TransformGizmo gizmo, bool executeTransform)
		{
			CreatePlanarFaceGroupCmd createPlanarFaceGroupCmd = CurrentCommand as CreatePlanarFaceGroupCmd;
			MeshFaceGroup meshFaceGroup = createPlanarFaceGroupCmd.GetMeshFaceGroup();
			IwBSPlane iwBSPlane = meshFaceGroup.ImplicitSurface.ExplicitSurface as IwBSPlane;
			ImplicitPlane implicitPlane = meshFaceGroup.ImplicitSurface as ImplicitPlane;
			IwAxis2Placement position = iwBSPlane.Position;
			// Maps the gizmo's 3D origin into the plane's 2D coordinates so it can be combined
			// with the UV domain.
			IwVector2d point2d = position.InvertPoint2d(gizmo.LocalPlacement.Origin);
			IwExtent2d domain = implicitPlane.Domain;
			// The dragged corner replaces its own end while the opposite corner stays fixed. For
			// example, with a domain of (0,0)-(10,5), dragging the max gizmo to (12,3) gives the
			// extent spanning (0,0) and (12,3).
			if (gizmo == PlanarRegionMaxGizmo)
			{
				IwExtent2d iwExtent2d = default(IwExtent2d);
				iwExtent2d.AddPoint2d(domain.Min);
				iwExtent2d.AddPoint2d(point2d);
				implicitPlane.Domain = iwExtent2d;
			}
			if (gizmo == PlanarRegionMinGizmo)
			{
				IwExtent2d iwExtent2d2 = default(IwExtent2d);
				iwExtent2d2.AddPoint2d(domain.Max);
				iwExtent2d2.AddPoint2d(point2d);
				implicitPlane.Domain = iwExtent2d2;
			}
			// Regenerates the plane from the new domain, then re-snaps both gizmos to the new
			// corners and pushes the face group to the display.
			implicitPlane.CreateExplicitSurface();
			SnapGizmoPlacements();
			AbstractCreateFaceGroupCmdMode<CreatePlanarFaceGroupCmd>.UpdateVPGAMeshFaceGroup(MeshObject, meshFaceGroup, CurrentCommand);
		}

		/// <summary>
		/// Places the gizmos at the plane's UV min and max corners; it returns quietly when no face
		/// group exists yet.
		/// </summary>
		public override void SnapGizmoPlacements()
		{
			CreatePlanarFaceGroupCmd createPlanarFaceGroupCmd = CurrentCommand as CreatePlanarFaceGroupCmd;
			MeshFaceGroup meshFaceGroup = createPlanarFaceGroupCmd.GetMeshFaceGroup();
			if (meshFaceGroup == null)
			{
				return;
			}
			IwBSPlane iwBSPlane = meshFaceGroup.ImplicitSurface.ExplicitSurface as IwBSPlane;
			IwExtent2d naturalUVDomain = iwBSPlane.NaturalUVDomain;
			IwVector3d point;
			iwBSPlane.EvaluatePoint(naturalUVDomain.Min, out point);
			IwVector3d point2;
			iwBSPlane.EvaluatePoint(naturalUVDomain.Max, out point2);
			IwAxis2Placement position = iwBSPlane.Position;
			// These null checks cover calls, such as property changes, that arrive before
			// CreateGizmos has run.
			if (PlanarRegionMaxGizmo != null)
			{
				PlanarRegionMaxGizmo.LocalPlacement = new IwAxis2Placement(point2, position.XAxis, position.YAxis);
				PlanarRegionMaxGizmo.ComponentSuppressionFlags = (TransformGizmo.SuppressSubGizmoFlags)0x7C596;
			}
			if (PlanarRegionMinGizmo != null)
			{
				// The min gizmo uses negated axes, so its handles face the opposite way from the
				// max gizmo's.
				PlanarRegionMinGizmo.LocalPlacement = new IwAxis2Placement(point, -position.XAxis, -position.YAxis);
				PlanarRegionMinGizmo.ComponentSuppressionFlags = (TransformGizmo.SuppressSubGizmoFlags)0x7C596;
			}
		}

		public override string ToString()
		{
			return "Planar Face Group";
		}

		/// <summary>
		/// Checks run in order and most use substring matching. A name containing ExternalSelection
		/// is ignored, and one containing Deviation only re-snaps, before the later tests are
		/// reached. DraftAngle and RotationAngle must match exactly, and any unmatched name
		/// re-snaps and re-sends the command.
		/// </summary>
		public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
		{
			CreatePlanarFaceGroupCmd createPlanarFaceGroupCmd = CurrentCommand as CreatePlanarFaceGroupCmd;
			if (propChangeArg.PropertyName.Contains("ExternalSelection"))
			{
				return;
			}
			if (propChangeArg.PropertyName.Contains("Deviation"))
			{
				SnapGizmoPlacements();
				Global.RepaintAllViews();
				return;
			}
			if (propChangeArg.PropertyName.Contains("AxisSnapAngle"))
			{
				createPlanarFaceGroupCmd.GetMeshFaceGroup();
				SendMeshCommand();
				SnapGizmoPlacements();
				Global.RepaintAllViews();
				return;
			}
			if (propChangeArg.PropertyName == "DraftAngle")
			{
				// Each geometry change notifies the command, re-snaps the gizmos, then rebuilds
				// the face group child's brep from its implicit surface.
				createPlanarFaceGroupCmd?.DraftAngleModified();
				SnapGizmoPlacements();
				if (createPlanarFaceGroupCmd != null)
				{
					createPlanarFaceGroupCmd.GetSingleChild<VPGAMeshFaceGroupObject>().UpdateBrepFromImplicitSurface();
				}
				Global.RepaintAllViews();
				return;
			}
			if (propChangeArg.PropertyName == "RotationAngle")
			{
				createPlanarFaceGroupCmd?.RotationAngleModified();
				SnapGizmoPlacements();
				if (createPlanarFaceGroupCmd != null)
				{
					createPlanarFaceGroupCmd.GetSingleChild<VPGAMeshFaceGroupObject>().UpdateBrepFromImplicitSurface();
				}
				Global.RepaintAllViews();
				return;
			}
			if (propChangeArg.PropertyName.Contains("Origin"))
			{
				createPlanarFaceGroupCmd?.OriginModified();
				SnapGizmoPlacements();
				if (createPlanarFaceGroupCmd != null)
				{
					createPlanarFaceGroupCmd.GetSingleChild<VPGAMeshFaceGroupObject>().UpdateBrepFromImplicitSurface();
				}
				Global.RepaintAllViews();
			}
			else
			{
				SnapGizmoPlacements();
				SendMeshCommand();
			}
		}

		public override void BeginMode(CommandWithParameters workingCommand)
		{
			// A non-null cast means an existing command is being edited. Removing the handler
			// before adding it keeps it from being attached twice, and the saved copy is kept
			// hidden with its update method disabled.
			CurrentCommand = workingCommand as AbstractCreateAnalyticFaceGroupCmd;
			if (CurrentCommand != null)
			{
				EditingExistingFaceGroup = true;
				CurrentCommand.PropertyChanged -= OnCommandPropChange;
				CurrentCommand.PropertyChanged += OnCommandPropChange;
				SavedCommandValues = CurrentCommand.Copy();
				SavedCommandValues.IsNodeVisible = false;
				SavedCommandValues.DisableCommandUpdateMethod = true;
			}
			else
			{
				EditingExistingFaceGroup = false;
				// When creating a new command fails, the error is shown and the mode is popped,
				// returning before base.BeginMode.
				if (SendMeshCommand() == IwStatus.Error)
				{
					GlobalCore.UICallback.DisplayError("Unable To Create Planar Group");
					Global.CommandModeController.PopCommandMode(true, true);
					return;
				}
			}
			base.BeginMode(CurrentCommand);
		}

		public override void EndMode(bool cancelCommand = false)
		{
			CurrentCommand.PropertyChanged -= OnCommandPropChange;
			base.EndMode(cancelCommand);
		}

		public override IwStatus SendMeshCommand()
		{
			CreatePlanarFaceGroupCmd createPlanarFaceGroupCmd = CurrentCommand as CreatePlanarFaceGroupCmd;
			// With no command yet, one is built for the parent of the mesh being edited. Axis
			// snapping is set to zero degrees unless that mesh is locked down for reverse
			// engineering.
			if (createPlanarFaceGroupCmd == null)
			{
				VPGAMeshObject vPGAMeshObject = Global.CurrentEditingObject as VPGAMeshObject;
				createPlanarFaceGroupCmd = new CreatePlanarFaceGroupCmd(vPGAMeshObject.Parent);
				CurrentCommand = createPlanarFaceGroupCmd;
				if (!vPGAMeshObject.LockedDownForReverseEngineering)
				{
					createPlanarFaceGroupCmd.AxisSnapAngle = new Angle(AngleUnits.Degrees, 0.0);
				}
				CurrentCommand.PropertyChanged += OnCommandPropChange;
			}
			MeshFaceGroup meshFaceGroup = createPlanarFaceGroupCmd.GetMeshFaceGroup();
			// On the first send the face group only exists after Send, so it is fetched afterwards
			// and named after the command; otherwise the existing group is simply re-sent.
			if (meshFaceGroup == null)
			{
				if (createPlanarFaceGroupCmd.Send() == GeomOperationTypes.Error)
				{
					return IwStatus.Error;
				}
				meshFaceGroup = createPlanarFaceGroupCmd.GetMeshFaceGroup();
				meshFaceGroup.Name = createPlanarFaceGroupCmd.Name;
			}
			else if (createPlanarFaceGroupCmd.Send() == GeomOperationTypes.Error)
			{
				return IwStatus.Error;
			}
			// Refreshes the displayed face group and copies the command's face group GUID onto its
			// single child before invalidating and repainting.
			UpdateVPGAMeshFaceGroup(MeshObject, meshFaceGroup, CurrentCommand);
			createPlanarFaceGroupCmd.GetSingleChild<VPGAMeshFaceGroupObject>().GuidOfFaceGroup = createPlanarFaceGroupCmd.FaceGroupGUID;
			MeshObject.Invalidate(ValidationTypes.All);
			Global.RepaintAllViews();
			return IwStatus.IW_SUCCESS;
		}
	}
}
