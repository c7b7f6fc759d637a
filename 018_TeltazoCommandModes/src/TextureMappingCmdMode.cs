/*
 * Runs the interactive editing mode for a texture-mapping command, using a placement gizmo and six
 * size gizmos (plus and minus side per axis) and drawing preview curves for the projection. Gizmo
 * callbacks write values into the command, and UpdateCommandAndPreview then re-executes it, snaps
 * every gizmo back to the command's mapping placement and repaints. Changes to the command's
 * properties arrive through OnCommandPropertyChanged, which does the same unless m_updatingCommand
 * shows that this class made the change. BeginMode subscribes to PropertyChanged and EndMode
 * unsubscribes, so the two calls must be paired.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    public class TextureMappingCmdMode : AbstractTopLevelInteractiveCommandMode
    {
        /// <summary>
        /// Lower bound on any size, used both as a clamp and as a floor for divisors so zero scales
        /// never divide by zero or collapse a gizmo onto the origin.
        /// </summary>
        private const double MinimumGizmoSize = 0.000001;

        /// <summary>
        /// Flat list of preview points for all curves; the counts array gives each curve's number
        /// of consecutive points, and the colors array gives one color per curve.
        /// CreateProjectionGizmo refills them on each Render.
        /// </summary>
        private readonly IwTArray<IwVector3d> m_previewCurvePoints = new IwTArray<IwVector3d>();
        private readonly IwTArray<int> m_previewCurvePointCounts = new IwTArray<int>();
        private readonly IwTArray<IwColor> m_previewCurveColors = new IwTArray<IwColor>();

        /// <summary>
        /// Re-entrancy guard: true while this class writes to the command, so the PropertyChanged
        /// it raises does not start a second nested update.
        /// </summary>
        private bool m_updatingCommand;

        public TransformGizmo PlacementGizmo { get; private set; }
        public ExtrudeGizmo SizeXGizmo { get; private set; }
        public ExtrudeGizmo SizeYGizmo { get; private set; }
        public ExtrudeGizmo SizeZGizmo { get; private set; }
        public ExtrudeGizmo NegativeSizeXGizmo { get; private set; }
        public ExtrudeGizmo NegativeSizeYGizmo { get; private set; }
        public ExtrudeGizmo NegativeSizeZGizmo { get; private set; }
        public TextureMappingCmd TextureMappingCommand
        {
            // Null when CurrentCommand is not a TextureMappingCmd, which every method below checks
            // before using it.
            get { return CurrentCommand as TextureMappingCmd; }
            private set { CurrentCommand = value; }
        }

        public TextureMappingCmdMode(TextureMappingCmd existingCommand) : base(existingCommand)
        {
            TextureMappingCommand = existingCommand;
        }

        public override void BeginMode()
        {
            var command = TextureMappingCommand;
            // Without a texture-mapping command the mode is flagged as failed and returns before
            // base.BeginMode or any subscription, so EndMode has nothing to undo.
            if (command == null)
            {
                ErrorStartingMode = true;
                return;
            }

            // Repainting is suppressed during setup so intermediate states are not drawn; the
            // finally block turns it back on and repaints once, even when a step throws.
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                base.BeginMode(command);
                command.PropertyChanged += OnCommandPropertyChanged;
                command.PublicExecuteInternal();
                // Gizmos are snapped only after the command has executed.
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
            if (TextureMappingCommand != null)
            {
                // Removing the handler stops the command from calling back into a mode that has
                // ended.
                TextureMappingCommand.PropertyChanged -= OnCommandPropertyChanged;
            }

            base.EndMode(cancelCommand);
        }

        public override void SnapGizmoPlacements()
        {
            var command = TextureMappingCommand;
            if (command == null)
            {
                return;
            }

            var mappingPlacement = command.GetMappingToWorldPlacement();
            if (PlacementGizmo != null)
            {
                PlacementGizmo.LocalPlacement = mappingPlacement;
            }
            if (SizeXGizmo != null)
            {
                // Each size gizmo sits half the absolute axis scale from the mapping origin; for
                // example, Scale.x = 4 places SizeXGizmo at origin + 2 along XAxis.
                SizeXGizmo.LocalPlacement = CreateExtrudePlacement(
                    mappingPlacement,
                    0,
                    Math.Abs(mappingPlacement.Scale.x),
                    1);
            }
            if (SizeYGizmo != null)
            {
                SizeYGizmo.LocalPlacement = CreateExtrudePlacement(
                    mappingPlacement,
                    1,
                    Math.Abs(mappingPlacement.Scale.y),
                    1);
            }
            if (SizeZGizmo != null)
            {
                SizeZGizmo.LocalPlacement = CreateExtrudePlacement(
                    mappingPlacement,
                    2,
                    Math.Abs(mappingPlacement.Scale.z),
                    1);
            }
            // Minus-side size gizmos are shown only for box projection, although their placements
            // are always updated.
            bool isBox = command.Projection == TextureProjection.Box;
            if (NegativeSizeXGizmo != null)
            {
                NegativeSizeXGizmo.IsNodeVisible = isBox;
                NegativeSizeXGizmo.LocalPlacement = CreateExtrudePlacement(
                    mappingPlacement,
                    0,
                    Math.Abs(mappingPlacement.Scale.x),
                    -1);
            }
            if (NegativeSizeYGizmo != null)
            {
                NegativeSizeYGizmo.IsNodeVisible = isBox;
                NegativeSizeYGizmo.LocalPlacement = CreateExtrudePlacement(
                    mappingPlacement,
                    1,
                    Math.Abs(mappingPlacement.Scale.y),
                    -1);
            }
            if (NegativeSizeZGizmo != null)
            {
                NegativeSizeZGizmo.IsNodeVisible = isBox;
                NegativeSizeZGizmo.LocalPlacement = CreateExtrudePlacement(
                    mappingPlacement,
                    2,
                    Math.Abs(mappingPlacement.Scale.z),
                    -1);
            }
        }

        public override void Render(Viewport viewport)
        {
            var command = TextureMappingCommand;
            // UV projection draws no preview curves; other projections build their gizmo curves
            // from the command's options.
            if (command != null && command.Projection != TextureProjection.UV)
            {
                TextureProjectionMapper.CreateProjectionGizmo(
                    command.Projection,
                    command.CreateGizmoOptions(),
                    m_previewCurvePoints,
                    m_previewCurvePointCounts,
                    m_previewCurveColors);

                int pointOffset = 0;
                // Curves are moved by the owner's world transform only when an owner exists and
                // the coordinate space is Object; otherwise the points are drawn as produced.
                bool drawInWorldSpace = command.MappingOwner != null &&
                    (command.CoordinateSpace == TextureCoordinateSpace.Object ||
                    command.CoordinateSpace == TextureCoordinateSpace.Object);
                if (drawInWorldSpace)
                {
                    var worldTransform = command.MappingOwner.WorldTransformMatrix;
                    for (int pointIndex = 0; pointIndex < m_previewCurvePoints.Size; pointIndex++)
                    {
                        m_previewCurvePoints[pointIndex] =
                            worldTransform.TransformPoint(m_previewCurvePoints[pointIndex]);
                    }
                }
                // Each curve is drawn as line segments between consecutive points, and pointOffset
                // moves to the next curve's first point; for example, counts [3, 2] give segments
                // 0-1 and 1-2, then 3-4.
                for (int curveIndex = 0; curveIndex < m_previewCurvePointCounts.Size; curveIndex++)
                {
                    int pointCount = m_previewCurvePointCounts[curveIndex];
                    IwColor color = m_previewCurveColors[curveIndex];
                    for (int pointIndex = 1; pointIndex < pointCount; pointIndex++)
                    {
                        viewport.DrawScreenSpaceLine(
                            m_previewCurvePoints[pointOffset + pointIndex - 1],
                            m_previewCurvePoints[pointOffset + pointIndex],
                            Global.PlatformSettings.EdgeThicknessPixels,
                            color,
                            true);
                    }
                    pointOffset += pointCount;
                }
            }

            // Base rendering follows the preview curves.
            base.Render(viewport);
        }

        public override void MouseDown(object sender, IwMouseData mData)
        {
            if (mData.LeftButton)
            {
                // A left press always starts gizmo interaction at the cursor, so the gizmo
                // container can pick a gizmo before the selection is checked.
                Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
                MouseButtonHeld = true;
            }
            // While any gizmo is selected, the press is handled only by the gizmo system and base
            // handling is skipped.
            if (IsAnyGizmoSelected())
            {
                return;
            }

            base.MouseDown(sender, mData);
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            // The held flag is cleared for every button. A right-button release accepts and leaves
            // the mode without base handling.
            MouseButtonHeld = false;
            if (mData.RightButton)
            {
                AcceptAndPopCommandMode();
                return;
            }

            base.MouseUp(sender, mData);
        }

        private void OnCommandPropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            if (m_updatingCommand)
            {
                return;
            }

            UpdateCommandAndPreview();
        }

        private void UpdatePlacementGizmo(object node, TransformGizmo gizmo, bool executeTransform)
        {
            var command = TextureMappingCommand;
            if (command == null)
            {
                return;
            }

            IwAxis2Placement placement = gizmo.LocalPlacement;
            // The guard stops the PropertyChanged raised by SetMappingWorldPlacement from
            // triggering an update. It is cleared in finally, and exactly one explicit update
            // follows.
            m_updatingCommand = true;
            try
            {
                command.SetMappingWorldPlacement(placement);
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

        /// <summary>
        /// Turns a dragged size gizmo's position into a size in command units along one axis. side
        /// is -1 for the minus-side gizmos, which flips the projection so dragging outward on
        /// either side gives a positive size.
        /// </summary>
        private double UpdateSizeGizmo(ExtrudeGizmo gizmo, int axisIndex, int side = 1)
        {
            var command = TextureMappingCommand;
            if (command == null)
            {
                // With no command, a constant is returned and nothing is changed.
                return 1.7976931348623158e+307;
            }

            var mappingPlacement = command.GetMappingToWorldPlacement();
            var axis = GetPlacementAxis(mappingPlacement, axisIndex);
            var gizmoOffset = gizmo.LocalPlacement.Origin - mappingPlacement.Origin;
            // The gizmo sits half the size from the origin (see CreateExtrudePlacement), so twice
            // its projected offset gives the full size in placement space.
            double size = 2.0 * side * gizmoOffset.Dot(axis);
            double currentSize = axisIndex == 0
                ? command.SizeX.DistanceInUnits
                : (axisIndex == 1 ? command.SizeY.DistanceInUnits : command.SizeZ.DistanceInUnits);
            double currentScale = axisIndex == 0
                ? mappingPlacement.Scale.x
                : (axisIndex == 1 ? mappingPlacement.Scale.y : mappingPlacement.Scale.z);
            // Placement-space size is turned into command units by the current size-to-scale
            // ratio. Example: SizeX = 10 and Scale.x = 5; the gizmo rests at 2.5, giving 5 and
            // then 5 × 10 / 5 = 10, unchanged; dragged to 3, it gives 6 × 10 / 5 = 12. The result
            // is clamped to MinimumGizmoSize.
            size = Math.Max(MinimumGizmoSize, size * currentSize / Math.Max(MinimumGizmoSize, Math.Abs(currentScale)));

            // The command's size is written under the guard, and one explicit update follows, so a
            // drag triggers exactly one re-execution.
            m_updatingCommand = true;
            try
            {
                switch (axisIndex)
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
            // The clamped size is returned to the gizmo callback.
            return size;
        }

        private void UpdateCommandAndPreview()
        {
            var command = TextureMappingCommand;
            if (command == null)
            {
                return;
            }

            m_updatingCommand = true;
            try
            {
                // Executing and snapping run under the guard, because either step may raise
                // PropertyChanged on the command.
                command.PublicExecuteInternal();
                SnapGizmoPlacements();
            }
            finally
            {
                m_updatingCommand = false;
            }
            Global.RepaintAllViews();
        }

        private static IwAxis2Placement CreateExtrudePlacement(
            IwAxis2Placement mappingPlacement,
            int axisIndex,
            double size,
            int side = 1)
        {
            var axis = GetPlacementAxis(mappingPlacement, axisIndex);
            // The gizmo origin is half the size along the axis, on the side given by side; the
            // MinimumGizmoSize clamp keeps a zero size from putting the gizmo exactly at the
            // origin.
            var gizmoOrigin = mappingPlacement.Origin + axis * (side * Math.Max(size, MinimumGizmoSize) * 0.5);
            // The two remaining placement axes are passed for each case, and the second one is
            // multiplied by side, so minus-side gizmos get a mirrored placement.
            switch (axisIndex)
            {
                case 0:
                    return new IwAxis2Placement(
                        gizmoOrigin,
                        mappingPlacement.YAxis,
                        mappingPlacement.ZAxis * side);
                case 1:
                    return new IwAxis2Placement(
                        gizmoOrigin,
                        mappingPlacement.ZAxis,
                        mappingPlacement.XAxis * side);
                default:
                    return new IwAxis2Placement(
                        gizmoOrigin,
                        mappingPlacement.XAxis,
                        mappingPlacement.YAxis * side);
            }
        }

        private static IwVector3d GetPlacementAxis(IwAxis2Placement placement, int axisIndex)
        {
            // Any index other than 0 or 1 falls through to the Z axis.
            switch (axisIndex)
            {
                case 0:
                    return placement.XAxis;
                case 1:
                    return placement.YAxis;
                default:
                    return placement.ZAxis;
            }
        }

        private double UpdateNegativeSizeXGizmo(object node, ExtrudeGizmo gizmo)
        {
            // Minus-side callbacks share UpdateSizeGizmo with side = -1, so both sides of an axis
            // set the same command size.
            return UpdateSizeGizmo(gizmo, 0, -1);
        }

        private double UpdateNegativeSizeYGizmo(object node, ExtrudeGizmo gizmo)
        {
            return UpdateSizeGizmo(gizmo, 1, -1);
        }

        private double UpdateNegativeSizeZGizmo(object node, ExtrudeGizmo gizmo)
        {
            return UpdateSizeGizmo(gizmo, 2, -1);
        }
    }
}
