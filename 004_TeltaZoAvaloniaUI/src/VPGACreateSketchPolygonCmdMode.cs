/*
 * Creates a regular polygon from a centre click and an outer click. With two points, the preview
 * copies both into the shared CreateSketchPolygonCmd. It then derives radius and angle from them
 * and writes those back through the public properties with change handling suppressed. Editing
 * NumberOfSides raises a change that clamps the count to at least 3 and rebuilds the preview. The
 * commit sends a new command on the real sketch and undoes the preview on the temporary one. It
 * then keeps only the centre, so further polygons reuse it.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interactive SketchGeometry sketch polygon mode to create a sketch polygon.
    /// </summary>
    public class VPGACreateSketchPolygonCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchPolygonCmd>
    {
        //-----------------------------------------------------------------------------
        #region Properties

        CreateSketchPolygonCmd createSketchPolygonCmd
        {
            get
            {
                return CurrentCommand;
            }
        }

        #endregion
        
        //-----------------------------------------------------------------------------
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public VPGACreateSketchPolygonCmdMode()
            : base()
        {
            zeroSelectedPointsPrompt = "Create Polygon:\nClick Center Point of Polygon";
            oneSelectedPointsPrompt = "Create Polygon:\nClick Outer Point of Polygon";
            numPointsNeeded = 2; // Center and vertex of polygon
        }

        #endregion
        
        //-----------------------------------------------------------------------------
        #region Public Methods

        public override void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null) return;

            // Return if we are in the middle of recreating the command.
            if (PropertyChangeNotificationTurnedOff) return;

            // Return if this polygon cmd hasn't been initialized yet.
            if (m_selectedPoints.Size < 2) return;

            // Only a side-count change rebuilds the preview here. PolyRadius and PolyAngle edits
            // go straight to the command without a refresh from this handler.
            if (propChangeArg.PropertyName == "NumberOfSides")
            {
                AdjustNumSides();
            }
        }

        public int NumberOfSides
        {
            // These properties pass straight through to the preview command, so property grid
            // edits change that command directly.
            get { return this.createSketchPolygonCmd.NumberOfSides; }
            set { this.createSketchPolygonCmd.NumberOfSides = value; }
        }

        public double PolyAngle
        {
            // The angle is shown in degrees, and the setter rounds to three decimals, so 33.69006
            // is stored as 33.69.
            get { return this.createSketchPolygonCmd.PolyAngle.InDegrees(); }
            set { this.createSketchPolygonCmd.PolyAngle = new Angle(AngleUnits.Degrees, Math.Round(value, 3)); }
        }

        public Distance PolyRadius
        {
            get { return this.createSketchPolygonCmd.PolyRadius; }
            set { this.createSketchPolygonCmd.PolyRadius = value; }
        }

        private void AdjustNumSides()
        {
            // Counts below 3 are raised to 3, so 2 or 0 become a triangle, before the preview is
            // rebuilt.
            if (createSketchPolygonCmd.NumberOfSides < 3) createSketchPolygonCmd.NumberOfSides = 3;
            SendTemporaryCommand();
        }

        public override String ToString()
        {
            return String.Format("Create Polygon:\n" +
                "    First click to place Center Point, second point determines orientation\n" +
                "    Use sidebar to set number of sides\n" +
                "    Shift removed constraints\n" +
                "    Right Click to end");
        }

        #region Create a CreateSketchPolygonCmd Command

        public override void SendTemporaryCommand()
        {
            // Both points are required, and the preview is skipped when the base reports the first
            // two as too close.
            if (m_selectedPoints.Size < 2) return;
            if (this.FirstTwoPointsAreTooClose()) return;
            base.MakeTemporaryCommandActive();

            IwTArray<IwSketchVertexCreationInfo> infoPoints = this.CreateInfoPointsFromSelectedPoints(true);

            // Update the points of the temporary CreateSketchPolygonCmd.
            createSketchPolygonCmd.CenterPoint = infoPoints[0];
            createSketchPolygonCmd.RadiusPoint = infoPoints[1];

            // Make a silent trip through our property setting model to update our values.
            // We need to set PolyRadius and PolyAngle since we allow for this direct editing.
            // This will automatically update createSketchPolygonCmd.
            this.PropertyChangeNotificationTurnedOff = true;
            try
            {
                // The radius is the centre-to-outer distance: centre (0,0,0) and outer (3,4,0)
                // give 5.
                Distance radius = new Distance(infoPoints[0].Point.DistanceBetween(infoPoints[1].Point));
                this.PolyRadius = radius;

                // Calculate Angle
                IwVector3d zero = new IwVector3d(1, 0, 0);
                IwVector3d relativeVector = infoPoints[1].Point - infoPoints[0].Point;
                // Unitizing is skipped for a near-zero vector so coincident points are not
                // normalised.
                if (relativeVector.Length() > 1e-12) relativeVector.Unitize();
                // Negative when the vertex lies below the centre, so the angle keeps its side.
                double angle = zero.AngleBetweenInDegrees(relativeVector);
                // For example, an outer point at (3,-4) relative to the centre gives about 53.13
                // degrees between it and the x axis, stored as -53.13.
                this.PolyAngle = relativeVector.y < 0 ? -angle : angle;
            }
            finally
            {
                // The finally block restores notifications even if a setter throws; otherwise
                // OnCommandPropChange would stay silenced.
                this.PropertyChangeNotificationTurnedOff = false;
            }

            base.SendTemporaryCommand();
        }

        public override void SendPermanentCommandIfNecessary()
        {
            // Two points commit a polygon. With one point, the centre is copied as the moving
            // second point and vertex snapping is turned off until the commit turns it back on.
            if (m_selectedPoints.Size == 2)
            {
                CreateSketchPolygonCmd cmd = new CreateSketchPolygonCmd(this.SketchExec, NumberOfSides, CreateInfoPointsFromSelectedPoints(false));
                // Holding Shift at commit time sets RemoveConstraints on the committed command.
                if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey)) cmd.RemoveConstraints = true;
                cmd.Send();
                this.SketchExec.Invalidate(ValidationTypes.BrepCurveGraphics);
                this.SketchObject.Invalidate(ValidationTypes.BrepCurveGraphics);
                // The undo removes the preview from the temporary sketch once the real polygon
                // exists.
                this.TempSketchExec.Undo();

                // Trimming to one point keeps the centre, so the next click places another polygon
                // around the same centre.
                this.m_selectedPoints.SetSize(1);
                Global.RepaintAllViews();
                this.MouseIsDown = false;
                TurnOnVertexSnapping();
            }
            else
            {
                this.TurnOffVertexSnapping();
                // If we only have one source point, add another.
                this.m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));

                Global.RepaintAllViews();
                this.MouseIsDown = false;
            }
        }

        #endregion

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            base.BeginMode(null);
            if (CurrentCommand == null)
            {
                IwSketchVertexCreationInfo kInfo = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty, TopologyType.Unknown);
                // The command starts with six sides and a null point list; each preview fills in
                // the points.
                CurrentCommand = new CreateSketchPolygonCmd(TempSketchExec, 6, null);
            }
        }
        #endregion
    }
}
