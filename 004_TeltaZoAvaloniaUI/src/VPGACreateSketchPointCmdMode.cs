/*
 * Places a single sketch point from one click. Picked points collect in the inherited
 * m_selectedPoints list. SendTemporaryCommand previews the first one through the shared
 * CreateSketchPointCmd on the temporary sketch. SendPermanentCommandIfNecessary sends a new
 * command against the real sketch, invalidates curve graphics on both the executor and the sketch
 * object, and repaints. BeginMode creates that temporary command if none exists, and the preview
 * writes into it.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interactive SketchGeometry sketch point mode to create a sketch point.
    /// </summary>
    public class VPGACreateSketchPointCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchPointCmd>
    {
        //-----------------------------------------------------------------------------
        #region Properties

        CreateSketchPointCmd createSketchPointCmd
        {
            get
            {
                // This is a typed view of the inherited current command, the same object the
                // preview writes its point into.
                return CurrentCommand;
            }
        }

        #endregion
        
        //-----------------------------------------------------------------------------
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public VPGACreateSketchPointCmdMode()
            : base()
        {
            zeroSelectedPointsPrompt = "Create Polygon:\nClick Center Point of Polygon";
            oneSelectedPointsPrompt = "Create Polygon:\nClick Outer PointOn of Polygon";
            // One point completes the shape, so a preview is possible as soon as the first click
            // lands.
            numPointsNeeded = 1;
        }

        #endregion
        
        //-----------------------------------------------------------------------------
        #region Public Methods

        public override void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null) return;

            // Return if we are in the middle of recreating the command.
            if (PropertyChangeNotificationTurnedOff) return;

            // While exactly one point is held, a property change on the command appends a copy of
            // it as a second entry.
            if (m_selectedPoints.Size == 1)
            {
                IwSelectedPoint selectedPoint = new IwSelectedPoint(m_selectedPoints[0]);
                m_selectedPoints.Add(selectedPoint);
            }
        }

        public override String ToString()
        {
            return String.Format("Create Point:\n" +
                "    Click to place a Point\n" +
                "    Press Backspace to remove last vertex\n" +
                "    Right Click to end");
        }

        #region Create a CreateSketchPointCmd Command

        public override void SendTemporaryCommand()
        {
            // No preview is made until numPointsNeeded points exist, which is one here.
            if (m_selectedPoints.Size < numPointsNeeded) return;
            base.MakeTemporaryCommandActive();

            // true asks for the info points used by the preview; the commit passes false. Only the
            // first entry becomes the point.
            IwTArray<IwSketchVertexCreationInfo> infoPoints = this.CreateInfoPointsFromSelectedPoints(true);

            // Create a temporary CreateSketchPointCmd
            createSketchPointCmd.Point = infoPoints[0];

            base.SendTemporaryCommand();
        }

        public override void SendPermanentCommandIfNecessary()
        {
            // Exactly one point commits a point. Any other count instead appends a copy of the
            // first point and repaints.
            if (m_selectedPoints.Size == 1)
            {
                IwTArray<IwSketchVertexCreationInfo> infoPoints = CreateInfoPointsFromSelectedPoints(false);
                CreateSketchPointCmd cmd = new CreateSketchPointCmd(this.SketchExec, infoPoints);
                cmd.Send();
                // Both the executor and the sketch object drop their curve graphics so the repaint
                // below shows the committed point.
                this.SketchExec.Invalidate(ValidationTypes.BrepCurveGraphics);
                this.SketchObject.Invalidate(ValidationTypes.BrepCurveGraphics);

                this.m_selectedPoints.SetSize(1);
                Global.RepaintAllViews();
                this.MouseIsDown = false;
            }
            else
            {
                // If we only have one source point, add another.
                this.m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));

                Global.RepaintAllViews();
                this.MouseIsDown = false;
            }
        }

        #endregion

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // The base always receives null, whatever workingCommand was passed in. A command left
            // from an earlier BeginMode is kept rather than replaced.
            base.BeginMode(null);
            if (CurrentCommand == null)
            {
                // The preview command lives on TempSketchExec; the commit builds its own command
                // on SketchExec.
                CurrentCommand = new CreateSketchPointCmd(TempSketchExec);
            }
        }
        #endregion
    }
}
