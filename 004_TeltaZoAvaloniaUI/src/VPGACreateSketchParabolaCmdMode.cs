/*
 * Builds a sketch parabola from four clicks, read in order as focus, vertex, left bound and right
 * bound. With four points selected, SendTemporaryCommand fills the reusable preview command and
 * sets FocalLength to the focus-to-vertex distance, with notifications off. Editing FocalLength
 * runs AdjustFocalLength, which moves the vertex along its current direction, undoes the preview
 * and calls SendPermanentCommandIfNecessary. That method commits a real parabola when four points
 * are selected; with fewer, it appends a copy of the last point as the next moving point.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// VPGACreateSketchParabolaCmdMode is used to create sketch parabolas
    /// </summary>
    public class VPGACreateSketchParabolaCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchParabolaCmd>
    {
        private CreateSketchParabolaCmd createSketchParabolaCommand => CurrentCommand;

        /// <summary>
        /// Constructor
        /// </summary>
        public VPGACreateSketchParabolaCmdMode()
        {

            zeroSelectedPointsPrompt = "Create Parabola:\nClick Origin Point of Parabola";
            oneSelectedPointsPrompt = "Create Parabola:\nClick Vertex Point of Parabola";
            // Four points are needed, but the prompts above cover only the first two clicks.
            numPointsNeeded = 4;                 
        }

        #region IwProperty Accessors

        /// <summary>
        /// Passes straight through to the preview command, whose property changes come back through
        /// OnCommandPropChange.
        /// </summary>
        public Distance FocalLength
        {
            get
            {
                return createSketchParabolaCommand.FocalLength;
            }
            set
            {
                createSketchParabolaCommand.FocalLength = value;
                return;
            }
        }

        #endregion

        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff)
                return;
            if (CurrentCommand == null)
                return;

            // With one point selected, a copy is appended so a second, moving point exists.
            if (SelectedPoints.Size == 1)
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));

            // Only FocalLength edits move the vertex; the command is refreshed after any change.
            if (propChangeArg.PropertyName == "FocalLength")
            {
                AdjustFocalLength();
            }

            CurrentCommand.UpdateCommandIfInvalid();
        }
        public void AdjustFocalLength()
        {
            // Keeps the focus-to-vertex direction and replaces only the length: focus (1,1),
            // vertex (1,4) and FocalLength 2 give a new vertex at (1,3).
            IwVector3d origin = createSketchParabolaCommand.FocusPoint.Point;

            IwVector3d vert = createSketchParabolaCommand.VertexPoint.Point - origin;
            // A vertex on the focus leaves a zero vector, so the new vertex stays at the focus
            // whatever the length.
            if (vert.Length() > 1.0e-12)
                vert.Unitize();

            IwVector3d newVert = origin + (FocalLength.DistanceInUnits * vert);

            createSketchParabolaCommand.VertexPoint.Point = newVert;

            CurrentCommand.UpdateCommandIfInvalid();
            // The temporary preview step is undone before the parabola is resent with the new vertex.
            TempSketchExec.Undo();
            SendPermanentCommandIfNecessary();
        }

        public override string ToString()
        {
            return String.Format
            (
@"Create Parabola:
    Click to place Origin, then Vertex, then to set the left and right bounds
    Press Backspace to remove last point
    Right Click to end");
        }

        #region Command Methods

        public override void SendTemporaryCommand()
        {
            if (m_selectedPoints.Size < numPointsNeeded)
                return;
            if (FirstTwoPointsAreTooClose())
                return;
            MakeTemporaryCommandActive();

            IwTArray<IwSketchVertexCreationInfo> info = CreateInfoPointsFromSelectedPoints(true);

            // Previews are made only when the focus and vertex are distinct and the left and right
            // bounds are distinct.
            bool vertexOriginToosmall = info[0].Point.DistanceBetween(info[1].Point) < 1.0e-12;
            bool leftRightTooSmall = info[3].Point.DistanceBetween(info[2].Point) < 1.0e-12;

            if (vertexOriginToosmall)
            {
                return;
            }

            if (leftRightTooSmall)
            {
                return;
            }

            createSketchParabolaCommand.FocusPoint = info[0];
            createSketchParabolaCommand.VertexPoint = info[1];
            createSketchParabolaCommand.LeftPoint = info[2];
            createSketchParabolaCommand.RightPoint = info[3];
            // Notifications are off so setting FocalLength here does not trigger
            // AdjustFocalLength.
            PropertyChangeNotificationTurnedOff = true;
            try
            {
                FocalLength = new Distance(info[0].Point.DistanceBetween(info[1].Point));
            }
            finally { PropertyChangeNotificationTurnedOff = false; }

            base.SendTemporaryCommand();
        }

        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 4)
            {
                // The permanent parabola goes to the real sketch executor and is built from the
                // selected points.
                CreateSketchParabolaCmd cmd = new CreateSketchParabolaCmd(SketchExec, CreateInfoPointsFromSelectedPoints(false));
                cmd.Send();
                SketchExec.Invalidate(ValidationTypes.All);
                SketchObject.Invalidate(ValidationTypes.All);
                // The preview is undone after the real parabola is sent, and only the focus point
                // is kept for the next parabola.
                TempSketchExec.Undo();
                m_selectedPoints.SetSize(1);
                Global.RepaintAllViews();
                MouseIsDown = false;
            }
            else
            {
                // The next moving point starts at the last selected point: after the vertex click,
                // a copy of the vertex becomes the left bound.
                int endIndex = m_selectedPoints.Size;
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[endIndex - 1]));

                Global.RepaintAllViews();
                MouseIsDown = false;
            }
        }
        #endregion

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Checks view settings and makes temporary command active
            base.BeginMode(null);


            // The preview command is created once, with no points, and reused across later
            // BeginMode calls.
            if (CurrentCommand == null)
            {
                CurrentCommand = new CreateSketchParabolaCmd(TempSketchExec, null);
            }
        }

    }
}
