/*
 * Builds a regular polygon from a centre click and an outer click, and lets the property grid edit
 * its radius, angle and side count. SendTemporaryCommand maps both clicks into sketch-plane
 * coordinates and derives PolyRadius and PolyAngle from them. It then previews a
 * CreateSketchPolygonCmd on the temporary executive. SendPermanentCommandIfNecessary copies the
 * preview's centre, radius point and side count into a new command sent to the real SketchExec.
 * Grid edits reach OnCommandPropChange, which reshapes the preview, undoes the last real command
 * and sends the polygon again.
 */
using System;
using System.ComponentModel;
using System.Xml;

using Teltazo.VPGASubObjectCommands;
using Teltazo.CoreSketch;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Solid;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;

namespace Teltazo.CoreSketch
{
    public class VPGACreateSketchPolygonCmdMode : VPGACreateSketchBaseCmdMode
    {
        /// <summary>
        /// Preview command on tempSketchExec. It backs NumberOfSides, PolyAngle and PolyRadius, and
        /// it supplies the points for the permanent polygon.
        /// </summary>
        private CreateSketchPolygonCmd createSketchPolygonCmd;

        public override AbstractSketchingCmd CurrentCommand
        {
            get { return this.createSketchPolygonCmd; }
            set
            {
                this.createSketchPolygonCmd = value as CreateSketchPolygonCmd;
                if (this.createSketchPolygonCmd != null)
                    this.createSketchPolygonCmd.PropertyChanged += this.OnCommandPropChange;
            }
        }

        public VPGACreateSketchPolygonCmdMode()
        {
            this.zeroSelectedPointsPrompt = "Create Polygon:\n" + "Click Center Point of Polygon";
            this.oneSelectedPointsPrompt = "Create Polygon:\n" + "Click Outer Point of Polygon";

            this.intData = new IwTArray<int>();
            this.doubleData = new IwTArray<double>();
            // Index 0 is the centre, and index 1 is the outer point that sets radius and
            // orientation.
            this.numPointsNeeded = 2;
            this.SelfSnappingEnabled = false;
        }

        /// <summary>
        /// Skipped when no command exists or notifications are off. A lone selected point is first
        /// padded with a second entry built from it. The property name then picks one adjustment,
        /// and any other name does nothing further.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (this.CurrentCommand == null)
                return;

            if (this.PropertyChangeNotificationTurnedOff)
                return;

            if (this.m_selectedPoints.Size == 1)
            {
                IwSelectedPoint secondPointCopy = new IwSelectedPoint(this.m_selectedPoints[0]);
                this.m_selectedPoints.Add(secondPointCopy);
            }

            if (propChangeArg.PropertyName == "PolyAngle")
            {
                this.AdjustAngle();
                return;
            }
            if (propChangeArg.PropertyName == "PolyRadius")
            {
                this.AdjustRadius();
                return;
            }
            if (propChangeArg.PropertyName == "NumberOfSides")
            {
                this.AdjustNumSides();
                return;
            }

        }

        public int NumberOfSides
        {
            get { return this.createSketchPolygonCmd.NumberOfSides; }
            set { this.createSketchPolygonCmd.NumberOfSides = value; }
        }

        public double PolyAngle
        {
            get { return this.createSketchPolygonCmd.PolyAngle; }
            // Rounded to three decimals before storing, e.g. 33.33333 becomes 33.333.
            set { this.createSketchPolygonCmd.PolyAngle = Math.Round(value, 3); }
        }

        public Distance PolyRadius
        {
            get { return this.createSketchPolygonCmd.PolyRadius; }
            set { this.createSketchPolygonCmd.PolyRadius = value; }
        }

        /// <summary>
        /// Rebuilds the radius point from the current angle and radius around the centre, in the
        /// sketch's XY plane. Example: angle 30, radius 2 and centre (1,1,0) give direction
        /// (0.866,0.5,0) and radius point (2.732,2,0).
        /// </summary>
        private void AdjustAngle()
        {
            double angleInRadians = IwMath.DegreesToRadians(this.createSketchPolygonCmd.PolyAngle);
            CreateSketchPolygonCmd cmd = this.CurrentCommand as CreateSketchPolygonCmd;
            
            IwVector3d dir = new IwVector3d(Math.Cos(angleInRadians), Math.Sin(angleInRadians), 0);
            cmd.RadiusPoint = cmd.PolyRadius.DistanceInUnits * dir + cmd.CenterPoint;
            cmd.Update();

            // Undoes the last command on the real sketch with a replace, then sends the polygon
            // again from the updated preview.
            this.SketchExec.Undo(CommandStack.StackChangeType.CHANGE_STACK_REPLACE);
            this.SendPermanentCommandIfNecessary();
        }

        /// <summary>
        /// Keeps the direction from centre to radius point and rescales it to the new radius.
        /// Example: centre (0,0,0), radius point (3,4,0) and radius 10 give direction (0.6,0.8,0)
        /// and new radius point (6,8,0).
        /// </summary>
        private void AdjustRadius()
        {
            double radiusInUnits = this.createSketchPolygonCmd.PolyRadius.DistanceInUnits;
            CreateSketchPolygonCmd cmd = this.CurrentCommand as CreateSketchPolygonCmd;
            IwVector3d dir = cmd.RadiusPoint - cmd.CenterPoint;

            
            // A direction of length 1e-12 or less is not unitized, so a collapsed radius point
            // stays at or next to the centre.
            if (dir.Length() > Math.Pow(10, -12))
                dir.Unitize();

            cmd.RadiusPoint = cmd.CenterPoint + dir * radiusInUnits;
            cmd.Update();

            this.SketchExec.Undo(CommandStack.StackChangeType.CHANGE_STACK_REPLACE);
            this.SendPermanentCommandIfNecessary();
        }

        private void AdjustNumSides()
        {
            // Side counts below 3 are raised to 3, e.g. 2 becomes 3. The clamped NumSides is then
            // written to NumberOfSides before the update.
            if (createSketchPolygonCmd.NumSides < 3)
                createSketchPolygonCmd.NumSides = 3;

            int numSides = this.createSketchPolygonCmd.NumSides;
            CreateSketchPolygonCmd cmd = this.CurrentCommand as CreateSketchPolygonCmd;
            cmd.NumberOfSides = numSides;
            cmd.Update();

            this.SketchExec.Undo(CommandStack.StackChangeType.CHANGE_STACK_REPLACE);
            this.SendPermanentCommandIfNecessary();
        }

        public override string ToString()
        {
            return string.Format(
    "Create Polygon:\n    First click to place Center Point, second point determines orientation\n    Use sidebar to set number of sides\n    Press Backspace to remove last vertex\n    Right Click to end");
        }

        public override void SendCommand()
        {
            this.SendTemporaryCommand();
        }

        public override void SendTemporaryCommand()
        {
            if (m_selectedPoints.Size < 2)
            {
                return;
            }
            IwSelectedPoint centerPoint = m_selectedPoints[0];
            IwSelectedPoint outerPoint = m_selectedPoints[1];

            if (outerPoint == null || centerPoint == null)
            {
                IwAssert.Fails();
                return;
            }
            // No preview is made for clicks under 5 pixels apart in summed horizontal and vertical
            // screen distance, e.g. (100,100) and (102,102) sum to 4.
            int x = Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX);
            int y = Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY);
            if (x + y < 5)
            {
                // do not allow degenerate curves
                return;
            }

            IwSketchVertex centerPointVertex = centerPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex outerVertex = outerPoint.subObjectHit as IwSketchVertex;
            if (centerPointVertex != null)
            {
                // if it exists and is hit
                m_selectedPoints[0].subObjectHit = centerPointVertex;
                m_selectedPoints[1].subObjectHit = outerVertex;
            }
            if (this.SketchExec.Sketch.GetConstructionCurve() != null)
            {
                // Set intData to the intData of the construction curve edges so it gets copied into our new edge
                intData = this.SketchExec.Sketch.GetConstructionCurve().LongData;
                // Same for anything doubleData
                doubleData = this.SketchExec.Sketch.GetConstructionCurve().DoubleData;
            }

            // The inverted sketch plane maps both clicks into sketch-local coordinates, matching
            // the XY math used for the angle.
            IwAxis2Placement inverse = this.SketchExec.Sketch.m_sketchPlane.Invert();

            IwVector3d pt1 = inverse.TransformPoint(centerPoint.point);
            IwVector3d pt2 = inverse.TransformPoint(outerPoint.point);
            // Each ID falls back to -1 when its click did not hit an existing IwSketchVertex.
            createSketchPolygonCmd.StartVertexID = -1;
            createSketchPolygonCmd.CenterVertexID = -1;
            if (centerPointVertex != null)
            {
                createSketchPolygonCmd.CenterVertexID = centerPointVertex.UniqueId;
            }
            if (outerVertex != null)
            {
                createSketchPolygonCmd.StartVertexID = outerVertex.UniqueId;
            }
            createSketchPolygonCmd.CenterPoint = pt1;
            createSketchPolygonCmd.RadiusPoint = pt2;

            // While the flag is set, OnCommandPropChange returns early. That means storing
            // PolyRadius and PolyAngle here does not run the adjust methods that undo on the real
            // sketch. The finally block clears the flag even if a calculation throws.
            PropertyChangeNotificationTurnedOff = true;
            try
            {
                Distance polyRadius = new Distance(pt1.DistanceBetween(pt2));
                this.PolyRadius = polyRadius;
                IwVector3d xAxisDir = new IwVector3d(1, 0, 0);
                IwVector3d thirdPointDir = (pt2 - pt1);
                if (thirdPointDir.Length() > Math.Pow(10, -12))
                    thirdPointDir.Unitize();
                // The angle comes from AngleBetweenInDegrees against +X, and is made negative
                // when the outer point lies below the centre.
                double polyAngle = xAxisDir.AngleBetweenInDegrees(thirdPointDir);
                // Example: centre (0,0,0) and outer point (0,-2,0) give radius 2 and 90 degrees
                // from +X. The angle to +Y is 180, which is over 90, so PolyAngle becomes -90.
                if (new IwVector3d(0, 1, 0).AngleBetweenInDegrees(thirdPointDir) > 90)
                    polyAngle = -polyAngle;
                this.PolyAngle = polyAngle;
            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }

            // The first preview is sent to the empty temporary stack. Later calls undo and redo
            // the existing preview with its updated fields, then refresh the curves and report a
            // construction-curve change.
            if (tempSketchExec.CommandStack.Commands.Count == 0)
            {
                this.CurrentCommand.Send();
            }
            else
            {
                tempSketchExec.Undo(CommandStack.StackChangeType.CHANGE_STACK_REPLACE);
                tempSketchExec.Redo(CommandStack.StackChangeType.CHANGE_STACK_ADD);
                tempSketchExec.Sketch.UpdateCurves(false);
                tempSketchExec.OnMeshModified(GeomOperationTypes.CHANGE_TYPE_CONSTRUCTION_CURVE);
            }
        }

        /// <summary>
        /// With two points, it sends a new polygon to the real sketch from the preview's centre,
        /// radius point, NumberOfSides and any hit vertex IDs. It then invalidates structure and
        /// trims the selection to its first entry. With one point it adds a second entry built from
        /// the first. Every path repaints and clears MouseIsDown.
        /// </summary>
        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 2)
            {

                IwSketchVertex centerPointVertex = m_selectedPoints[0].subObjectHit as IwSketchVertex;
                IwSketchVertex outerVertex = m_selectedPoints[1].subObjectHit as IwSketchVertex;
                int centerVertexID = -1;
                int startVertexID = -1;
                if (centerPointVertex != null)
                    centerVertexID = centerPointVertex.UniqueId;
                if (outerVertex != null)
                    startVertexID = outerVertex.UniqueId;

                new CreateSketchPolygonCmd(this.SketchExec,
                    centerVertexID, startVertexID, this.NumberOfSides, createSketchPolygonCmd.CenterPoint, createSketchPolygonCmd.RadiusPoint)
                    .Send();
                SketchExec.Invalidate(ValidationTypes.STRUCTURE_VALID);
                SketchObject.Invalidate(ValidationTypes.STRUCTURE_VALID);
                m_selectedPoints.SetSize(1);
            }
            else if ( m_selectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }

            Global.RepaintAllViews();

            MouseIsDown = false;
        }

        /// <summary>
        /// Previews run on a scratch IwSketch that shares the real plane under its own
        /// SketchExecutive, keeping them off the real command stack. If SketchExec is null, the
        /// previous tempSketchExec is kept.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (this.SketchExec != null)
            {
                IwSketch tempSketch = new IwSketch();
                tempSketch.m_sketchPlane = this.SketchExec.Sketch.m_sketchPlane;
                this.tempSketchExec = new SketchExecutive(this, tempSketch);
            }

            // The default command has no vertices (-1), six sides and both points at the origin,
            // and it becomes the property grid's object.
            if (this.CurrentCommand == null)
                this.CurrentCommand = new CreateSketchPolygonCmd(this.tempSketchExec, -1, -1, 6, new IwVector3d(), new IwVector3d());

            GlobalFramework.UICallback.SetPropertyGridObject(this.CurrentCommand);
        }

    }
}
