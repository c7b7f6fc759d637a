/*
 * Lets the user place an ellipse with three clicks: the centre, a point fixing the primary radius,
 * and a point whose distance from the primary line fixes the secondary radius.
 * SendTemporaryCommand previews the ellipse on the temporary executor. Once three points exist,
 * SendPermanentCommandIfNecessary sends a new ellipse command to the real executor and keeps only
 * the first selected point. Both paths pass the points through UpdateThirdInfoPoint, which derives
 * both radii and rebuilds the third point. A typed PrimaryRadius or SecondaryRadius reaches
 * OnCommandPropChange, which moves the matching command point, undoes the last sent ellipse while
 * m_ellipseSent is set, and sends a replacement.
 */
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI
{
    public class VPGACreateSketchEllipseCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchEllipseCmd>
    {
        CreateSketchEllipseCmd createSketchEllipseCommand { get { return CurrentCommand; } }

        // True while the last ellipse committed in this mode is still the latest sketch operation.
        private bool m_ellipseSent;

        public VPGACreateSketchEllipseCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Ellipse:\nClick Center Point of Ellipse";
            oneSelectedPointsPrompt = "Create Ellipse:\nClick First Radius of Ellipse";
            twoSelectedPointsPrompt = "Create Ellipse:\nClick Second Radius of Ellipse";
            // The three points are the centre, the primary radius point and the secondary radius
            // point; SendTemporaryCommand makes no preview with fewer.
            numPointsNeeded = 3;
        }

        /// <summary>
        /// Proxies the current command's primary radius; UpdateThirdInfoPoint writes it from
        /// clicked points, and AdjustPrimaryRadius reads a typed value back.
        /// </summary>
        public Distance PrimaryRadius
        {
            get { return createSketchEllipseCommand.PrimaryRadius; }
            set { createSketchEllipseCommand.PrimaryRadius = value; }
        }

        /// <summary>
        /// Proxies the current command's secondary radius, written by UpdateThirdInfoPoint and read
        /// by AdjustSecondaryRadius.
        /// </summary>
        public Distance SecondaryRadius
        {
            get { return createSketchEllipseCommand.SecondaryRadius; }
            set { createSketchEllipseCommand.SecondaryRadius = value; }
        }

        public override void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff)
                return;
            if (CurrentCommand == null)
                return;

            // With only the centre selected, two copies of it are appended so that indices 1 and 2
            // exist for the adjust methods and for the three-point send they end in.
            if (base.SelectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[1]));
            }
            if (propChangeArg.PropertyName == "PrimaryRadius")
            {
                AdjustPrimaryRadius();
            }
            else if (propChangeArg.PropertyName == "SecondaryRadius")
            {
                AdjustSecondaryRadius();
            }
            CurrentCommand.UpdateCommandIfInvalid();
        }

        public void AdjustPrimaryRadius()
        {
            IwVector3d center = createSketchEllipseCommand.CenterPoint.Point;
            IwVector3d primaryRadiusVector = createSketchEllipseCommand.PrimaryRadiusPoint.Point - center;
            // Only the direction of the clicked primary point is kept; a near-zero vector is left
            // unscaled, which puts the new point next to the centre.
            if (primaryRadiusVector.Length() > 1e-12)
                primaryRadiusVector.Unitize();
            // Example: centre (0,0,0), clicked point (3,4,0) and typed radius 10 give direction
            // (0.6,0.8,0) and a new point at (6,8,0).
            IwVector3d radiusPt = center + PrimaryRadius.DistanceInUnits * primaryRadiusVector;
            createSketchEllipseCommand.PrimaryRadiusPoint.Point = radiusPt;
            CurrentCommand.UpdateCommandIfInvalid();

            if (m_ellipseSent)
            {
                // The ellipse sent last is undone, so the one sent below replaces it instead of
                // adding a second.
                SketchExec.Undo();
                m_ellipseSent = false;
            }
            // While its preview is on the temporary stack the command holds the ellipse's points,
            // so the selected points that it is sent from take them with the typed radius.
            if (TempSketchExec.CommandStack.HasCommandsToUndo())
            {
                UpdateSelectedPointFromInfoPoint(0, createSketchEllipseCommand.CenterPoint);
                UpdateSelectedPointFromInfoPoint(1, createSketchEllipseCommand.PrimaryRadiusPoint);
                UpdateSelectedPointFromInfoPoint(2, createSketchEllipseCommand.SecondaryRadiusPoint);
            }

            // With three selected points this sends the replacement ellipse and leaves one
            // selected point.
            SendPermanentCommandIfNecessary();
        }

        public void AdjustSecondaryRadius()
        {
            // project the info points on the plane containing the center that is 
            // perpendicular to the primary radius direction
            IwVector3d center = createSketchEllipseCommand.CenterPoint.Point;
            IwVector3d primary = createSketchEllipseCommand.PrimaryRadiusPoint.Point;
            IwVector3d secondary = createSketchEllipseCommand.SecondaryRadiusPoint.Point;
            IwVector3d primaryRadiusVector = primary - center;
            if (primaryRadiusVector.Length() > 1e-12)
                primaryRadiusVector.Unitize(); ;
            IwVector3d projection_of_secondary_onto_primary = primaryRadiusVector.Dot(secondary - center) * primaryRadiusVector;
            // Example: centre at the origin, primary (2,0,0) and secondary (1,3,0) give a primary
            // part of (1,0,0), leaving (0,3,0) with unit (0,1,0); a typed radius of 5 then gives
            // (0,5,0).
            IwVector3d secondaryRadiusVector = secondary - projection_of_secondary_onto_primary - center;
            if (secondaryRadiusVector.Length() > 1e-12)
                secondaryRadiusVector.Unitize();
            IwVector3d secondaryRadiusPt = center + SecondaryRadius.DistanceInUnits * secondaryRadiusVector;
            createSketchEllipseCommand.SecondaryRadiusPoint.Point = secondaryRadiusPt;
            CurrentCommand.UpdateCommandIfInvalid();

            if (m_ellipseSent)
            {
                // As with the primary radius, the earlier ellipse is replaced rather than
                // duplicated.
                SketchExec.Undo();
                m_ellipseSent = false;
            }
            // As above, the selected points take the command's points before the ellipse is sent.
            if (TempSketchExec.CommandStack.HasCommandsToUndo())
            {
                UpdateSelectedPointFromInfoPoint(0, createSketchEllipseCommand.CenterPoint);
                UpdateSelectedPointFromInfoPoint(1, createSketchEllipseCommand.PrimaryRadiusPoint);
                UpdateSelectedPointFromInfoPoint(2, createSketchEllipseCommand.SecondaryRadiusPoint);
            }

            SendPermanentCommandIfNecessary();
        }

        public override string ToString()
        {
            return $"Create Ellipse:\n" +
                   "    Click to place center, first radius point, and second radius point\n" +
                   "    Press Backspace to remove last vertex\n" +
                   "    Right Click to end";
        }

        /// <summary>
        /// Derives both radii from three points and rewrites the third. The primary radius is the
        /// distance from the centre to p1, and the secondary radius is the distance from p2 to its
        /// foot on the centre-p1 line. Example: p0 (0,0,0), p1 (4,0,0) and p2 (1,3,0) give a foot
        /// of (1,0,0) and radii of 4 and 3.
        /// </summary>
        public void UpdateThirdInfoPoint(IwTArray<IwSketchVertexCreationInfo> infos)
        {
            IwVector3d p0 = infos[0].Point;
            IwVector3d p1 = infos[1].Point;
            IwVector3d p2 = infos[2].Point;

            // While the radii are written, any change notice that reaches OnCommandPropChange
            // returns at once instead of moving points and sending; finally turns notices back on
            // even if a step throws.
            this.PropertyChangeNotificationTurnedOff = true;
            try
            {
                Distance primaryRadius = new Distance(p0.DistanceBetween(p1));
                IwVector3d primaryRadiusVector = p1 - p0;
                if (primaryRadiusVector.Length() > 1e-12)
                    primaryRadiusVector.Unitize();
                IwVector3d projection_of_p2_onto_primary = (primaryRadiusVector).Dot(p2 - p0) * primaryRadiusVector;
                Distance secondaryRadius = new Distance(p2.DistanceBetween(p0 + projection_of_p2_onto_primary));

                this.PrimaryRadius = primaryRadius;
                this.SecondaryRadius = secondaryRadius;
                // The third point is rebuilt at the secondary radius from the centre, along the
                // unitized UnitZ * primary direction, so only p2's distance from the primary line
                // carries into the ellipse.
                IwVector3d secondary_vec = IwVector3d.UnitZ * primaryRadiusVector;
                secondary_vec.Unitize();

                var vertexInfoForSecondaryRadius = infos[2];
                vertexInfoForSecondaryRadius.Point = p0 + SecondaryRadius.DistanceInUnits * secondary_vec;
                // The element is written back so the caller's array holds the moved point.
                infos[2] = vertexInfoForSecondaryRadius;
            }
            finally
            {
                this.PropertyChangeNotificationTurnedOff = false;
            }
        }

        public override void SendTemporaryCommand()
        {
            // Helper lines between points are drawn until the third point exists, then switched
            // off.
            if (m_selectedPoints.Size == 3)
                base.DrawLinesBetweenPoints = false;
            else
                base.DrawLinesBetweenPoints = true;

            if (m_selectedPoints.Size < numPointsNeeded)
                return;

            if (FirstTwoPointsAreTooClose())
                return;

            MakeTemporaryCommandActive();

            IwTArray<IwSketchVertexCreationInfo> points = CreateInfoPointsFromSelectedPoints(false);
			// UpdateThirdInfoPoint is applied here as well, so the preview has the same shape as
			// the ellipse SendPermanentCommandIfNecessary will send.
			UpdateThirdInfoPoint(points);
			createSketchEllipseCommand.CenterPoint = points[0];
            createSketchEllipseCommand.PrimaryRadiusPoint = points[1];
            createSketchEllipseCommand.SecondaryRadiusPoint = points[2];

            base.SendTemporaryCommand();
        }

        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 3)
            {
                IwTArray<IwSketchVertexCreationInfo> infos = CreateInfoPointsFromSelectedPoints(false);
                UpdateThirdInfoPoint(infos);
                // The sent ellipse gets its own command on the real executor; CurrentCommand stays
                // the preview command, whose points the radius edits read.
                CreateSketchEllipseCmd command = new CreateSketchEllipseCmd(SketchExec, infos);
                command.Send();
                m_ellipseSent = true;
                base.SketchExec.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics);
                base.SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics);
                // Only the first point, the centre, is kept.
                m_selectedPoints.SetSize(1);
                Global.RepaintAllViews();
                MouseIsDown = false;
                return;
            }
            else if (m_selectedPoints.Size == 2)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[1]));
            }
            else if (m_selectedPoints.Size == 1)
            {
                // A new centre starts a new ellipse, so the one committed before is no longer
                // replaced by a radius edit.
                m_ellipseSent = false;
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }
            // The preview is taken off the temporary stack, and SendTemporaryCommand rebuilds it
            // once three points exist.
            TempSketchExec.Undo();
            Global.RepaintAllViews();
            MouseIsDown = false;
        }

#region CommandModeBase
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            base.BeginMode(null);
            // A fresh mode has sent nothing that a radius edit should undo.
            m_ellipseSent = false;
            if (CurrentCommand == null)
                CurrentCommand = new CreateSketchEllipseCmd(TempSketchExec, null);
        }
#endregion
    }
}
