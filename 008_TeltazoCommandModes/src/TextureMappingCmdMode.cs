/*
 * Lets the user edit a TextureMappingCmd interactively: a transform gizmo sets the mapping origin
 * and axes, and three extrude gizmos set its X, Y and Z sizes. A gizmo callback writes new values
 * into the command. UpdateCommandAndPreview then re-executes the command, snaps each existing
 * gizmo back to the placements the command now reports, and repaints. Changes arriving through the
 * command's PropertyChanged event take the same route, while m_updatingCommand suppresses the
 * events raised by the mode's own writes. Render redraws the projection preview curves each frame
 * before the base rendering.
 */
using System;
using System.ComponentModel;
using System.Drawing;

using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
	public class TextureMappingCmdMode : AbstractTopLevelInteractiveCommandMode
	{
		/// <summary>
		/// Lower bound for sizes, so a size gizmo dragged to or past the mapping origin still
		/// yields a positive size.
		/// </summary>
		private const double MinimumGizmoSize = 1e-6;
		/// <summary>
		/// True while this mode is writing command properties, so OnCommandPropertyChanged ignores
		/// the resulting events instead of re-executing once per property.
		/// </summary>
		private bool m_updatingCommand;

		public TransformGizmo PlacementGizmo { get; private set; }
		public ExtrudeGizmo SizeXGizmo { get; private set; }
		public ExtrudeGizmo SizeYGizmo { get; private set; }
		public ExtrudeGizmo SizeZGizmo { get; private set; }
		public TextureMappingCmd TextureMappingCommand
		{
			get { return CurrentCommand as TextureMappingCmd; }
			private set { CurrentCommand = value; }
		}

		/// <summary>
		/// Flattened preview polylines: points of every curve back to back, with one count and one
		/// color per curve.
		/// </summary>
		private readonly IwTArray<IwVector3d> m_previewCurvePoints = new IwTArray<IwVector3d>();
		private readonly IwTArray<int> m_previewCurvePointCounts = new IwTArray<int>();
		private readonly IwTArray<IwColor> m_previewCurveColors = new IwTArray<IwColor>();

		public TextureMappingCmdMode(TextureMappingCmd existingCommand) : base(existingCommand)
		{
			TextureMappingCommand = existingCommand;
		}

		public override void BeginMode()
		{
			var command = TextureMappingCommand;
			// Without a command there is nothing to edit, so the mode reports a start error and
			// stops.
			if(command == null)
			{
				ErrorStartingMode = true;
				return;
			}

			// Repaints are suppressed during setup. The finally block re-enables them and repaints
			// once, even if a step throws.
			GlobalCore.RepaintAllViewsDisabled = true;
			try
			{
				base.BeginMode(command);
				command.PropertyChanged += OnCommandPropertyChanged;
				// The command executes before the gizmos snap, so the gizmos match the mapping it
				// computes.
				command.PublicExecuteInternal();
				SnapGizmoPlacements();
				command.IsNodeVisible = true;
			}
			finally
			{
				GlobalCore.RepaintAllViewsDisabled = false;
				Global.RepaintAllViews();
			}
		}

		public override void EndMode(bool cancelCommand = false)
		{
			if(TextureMappingCommand != null)
			{
				// Unsubscribes so later changes to the command no longer drive this mode.
				TextureMappingCommand.PropertyChanged -= OnCommandPropertyChanged;
			}

			base.EndMode(cancelCommand);
		}

		public override void SnapGizmoPlacements()
		{
			var command = TextureMappingCommand;
			if(command == null)
				return;

			IwAxis2Placement mappingPlacement = command.GetMappingToOutputPlacement();

			if(PlacementGizmo != null)
				PlacementGizmo.LocalPlacement = mappingPlacement;

			if(SizeXGizmo != null)
				SizeXGizmo.LocalPlacement = CreateExtrudePlacement(mappingPlacement, 0, command.SizeX.DistanceInUnits);

			if(SizeYGizmo != null)
				SizeYGizmo.LocalPlacement = CreateExtrudePlacement(mappingPlacement, 1, command.SizeY.DistanceInUnits);

			if(SizeZGizmo != null)
				SizeZGizmo.LocalPlacement = CreateExtrudePlacement(mappingPlacement, 2, command.SizeZ.DistanceInUnits);
		}

		public override void Render(Viewport viewport)
		{
			var command = TextureMappingCommand;
			if(command != null && command.Projection != TextureProjection.None)
			{
				TextureProjectionMapper.CreateProjectionGizmo(
						command.Projection,
						command.CreateGizmoOptions(),
						m_previewCurvePoints,
						m_previewCurvePointCounts,
						m_previewCurveColors);

				int pointIndex = 0;
				// With counts [3, 2], curve 0 draws segments 0–1 and 1–2, and curve 1 draws
				// segment 3–4. A curve with 0 or 1 points draws nothing but still advances
				// pointIndex.
				for(int curveIndex = 0; curveIndex < m_previewCurvePointCounts.Size; curveIndex++)
				{
					int curvePointCount = m_previewCurvePointCounts[curveIndex];
					var color = m_previewCurveColors[curveIndex];
					for(int i = 1; i < curvePointCount; i++)
					{
						viewport.DrawScreenSpaceLine(m_previewCurvePoints[pointIndex + i - 1], m_previewCurvePoints[pointIndex + i], Global.PlatformSettings.EdgeThicknessPixels, color);
					}

					pointIndex += curvePointCount;
				}
			}

			base.Render(viewport);
		}

		public override void MouseDown(object sender, IwMouseData mData)
		{
			if(mData.LeftButton)
			{
				// A left press starts gizmo interaction at the cursor.
				Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
				MouseButtonHeld = true;
			}

			// While a gizmo is selected, the base mouse handling is skipped so the press only
			// drives the gizmo.
			if(IsAnyGizmoSelected())
				return;

			base.MouseDown(sender, mData);
		}

		public override void MouseUp(object sender, IwMouseData mData)
		{
			MouseButtonHeld = false;

			// A right-button release accepts the command and leaves the mode without base
			// handling.
			if(mData.RightButton)
			{
				AcceptAndPopCommandMode();
				return;
			}

			base.MouseUp(sender, mData);
		}

		private void OnCommandPropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
		{
			if(m_updatingCommand)
				return;

			UpdateCommandAndPreview();
		}

		private void UpdatePlacementGizmo(object node, TransformGizmo gizmo, bool executeTransform)
		{
			var command = TextureMappingCommand;
			if(command == null)
				return;

			var localPlacement = gizmo.LocalPlacement;

			// Nine properties are set here, and each would otherwise trigger a full re-execute.
			// The flag is cleared before UpdateCommandAndPreview, which sets it again itself.
			m_updatingCommand = true;
			try
			{
				// Gizmo origin becomes the mapping origin, its Z axis the mapping axis, and its X
				// axis the start direction.
				command.OriginX = new Distance(localPlacement.Origin.x);
				command.OriginY = new Distance(localPlacement.Origin.y);
				command.OriginZ = new Distance(localPlacement.Origin.z);
				command.AxisX = localPlacement.ZAxis.x;
				command.AxisY = localPlacement.ZAxis.y;
				command.AxisZ = localPlacement.ZAxis.z;
				command.StartX = localPlacement.XAxis.x;
				command.StartY = localPlacement.XAxis.y;
				command.StartZ = localPlacement.XAxis.z;
			}
			finally
			{
				m_updatingCommand = false;
			}

			UpdateCommandAndPreview();
		}

		private double UpdateSizeXGizmo(object node, ExtrudeGizmo gizmo)
		{
			return UpdateSizeGizmo(gizmo, 0);
		}

		private double UpdateSizeYGizmo(object node, ExtrudeGizmo gizmo)
		{
			return UpdateSizeGizmo(gizmo, 1);
		}

		private double UpdateSizeZGizmo(object node, ExtrudeGizmo gizmo)
		{
			return UpdateSizeGizmo(gizmo, 2);
		}

		private double UpdateSizeGizmo(ExtrudeGizmo gizmo, int axisIndex)
		{
			var command = TextureMappingCommand;
			if(command == null)
				return 1.7976931348623158e+307;

			IwAxis2Placement mappingPlacement = command.GetMappingToOutputPlacement();
			IwVector3d axis = GetPlacementAxis(mappingPlacement, axisIndex);
			IwVector3d offset = gizmo.LocalPlacement.Origin - mappingPlacement.Origin;
			// Size is twice the gizmo offset projected on the axis, matching the half-size
			// placement in CreateExtrudePlacement. An offset of 0.75 along the axis gives 1.5; a
			// negative projection clamps to MinimumGizmoSize.
			double size = Math.Max(MinimumGizmoSize, 2.0 * offset.Dot(axis));

			m_updatingCommand = true;
			try
			{
				switch(axisIndex)
				{
					case 0:
						command.SizeX = new Distance(size);
						break;
					case 1:
						command.SizeY = new Distance(size);
						break;
					case 2:
						command.SizeZ = new Distance(size);
						break;
				}
			}
			finally
			{
				m_updatingCommand = false;
			}

			UpdateCommandAndPreview();
			return size;
		}

		private void UpdateCommandAndPreview()
		{
			var command = TextureMappingCommand;
			if(command == null)
				return;

			m_updatingCommand = true;
			try
			{
				command.PublicExecuteInternal();
				// Re-snapping makes the gizmos adopt whatever the command settled on, for example
				// a size clamped during execution.
				SnapGizmoPlacements();
			}
			finally
			{
				m_updatingCommand = false;
			}

			Global.RepaintAllViews();
		}

		private static IwAxis2Placement CreateExtrudePlacement(IwAxis2Placement mappingPlacement, int axisIndex, double size)
		{
			IwVector3d axis = GetPlacementAxis(mappingPlacement, axisIndex);
			// Origin is moved half the size along the chosen axis, clamped as in UpdateSizeGizmo,
			// so the size round-trips through both methods.
			IwVector3d origin = mappingPlacement.Origin + axis * (Math.Max(size, MinimumGizmoSize) * 0.5);

			// The other two mapping axes are passed in cyclic order (Y,Z / Z,X / X,Y).
			switch(axisIndex)
			{
				case 0:
					return new IwAxis2Placement(origin, mappingPlacement.YAxis, mappingPlacement.ZAxis);
				case 1:
					return new IwAxis2Placement(origin, mappingPlacement.ZAxis, mappingPlacement.XAxis);
				default:
					return new IwAxis2Placement(origin, mappingPlacement.XAxis, mappingPlacement.YAxis);
			}
		}

		private static IwVector3d GetPlacementAxis(IwAxis2Placement placement, int axisIndex)
		{
			// Index 0 maps to X, 1 to Y, and any other value falls through to Z.
			switch(axisIndex)
			{
				case 0:
					return placement.XAxis;
				case 1:
					return placement.YAxis;
				default:
					return placement.ZAxis;
			}
		}
	}
}
