/*
 * Builds a sketch conic from four clicks: start, end, origin and a height point. Once all four are
 * selected, SendTemporaryCommand checks them, fills the reusable preview command only when they
 * pass, and records the outcome in m_previewValid. SendPermanentCommandIfNecessary sends a real
 * conic only when four points are selected and that flag is set. Otherwise, while fewer than four
 * points exist, it appends a copy of the last point to serve as the next moving point. The
 * temporary command is created once in BeginMode on the temporary executor.
 */
using System;

using System.ComponentModel;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// VPGACreateSketchConicCmdMode is used to create sketch conic curves
    /// </summary>
    public class VPGACreateSketchConicCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchConicCmd>
    {
        private CreateSketchConicCmd createSketchConicCommand => CurrentCommand;
        // True while the selected points passed the last preview's checks.
        private bool m_previewValid;

        /// <summary>
        /// Constructor
        /// </summary>
        public VPGACreateSketchConicCmdMode()
        {
           
            zeroSelectedPointsPrompt = "Create Conic:\nClick Start Point of Conic";
            oneSelectedPointsPrompt = "Create Conic:\nClick EndIndex Point of Conic";
            twoSelectedPointsPrompt = "Create Conic:\nClick Origin of Conic";
            moreThanTwoSelectedPointsPrompt = "Create Conic:\nClick Height of Conic";
            // Four points are needed; the last prompt covers every count above two.
            numPointsNeeded = 4;        
        }

        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff)
                return;
            if (CurrentCommand == null)
                return;

            // With one point selected, a copy is appended so a second, moving point exists.
            if (SelectedPoints.Size == 1)
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));

            CurrentCommand.UpdateCommandIfInvalid();
        }
       
        public override string ToString()
        {
            return String.Format
            (
@"Create Conic Curve:
    Click to place Start and EndIndex PointPrimitives, then Origin, then the height of the curve
    Press Backspace to remove last point
    Right Click to end");
        }

        #region Command Methods

        public override void SendTemporaryCommand()
        {
            // Cleared first so any early return below leaves the preview marked invalid.
            m_previewValid = false;
            if (m_selectedPoints.Size < numPointsNeeded)
                return;
            if (FirstTwoPointsAreTooClose())
                return;
            MakeTemporaryCommandActive();

            IwTArray<IwSketchVertexCreationInfo> info = CreateInfoPointsFromSelectedPoints(true);

            // Start and end must be distinct, and so must the origin and the height point.
            bool StartEndTooClose = info[0].Point.DistanceBetween(info[1].Point) < 1.0e-12;
            bool OriginTooClose = info[2].Point.DistanceBetween(info[3].Point) < 1.0e-12;
            IwVector3d midPoint = (info[0].Point + info[1].Point) / 2;
            // The height axis runs from the midpoint of start and end toward the origin.
            IwVector3d height = info[2].Point - midPoint;
            double heightLength = height.Length();
            height.Unitize();
            double heightParam;
            IwGeometryUtilities.LineClosestPoint(midPoint, height, info[3].Point, out heightParam);
            // The height point's position along the unit height axis must lie between the midpoint
            // and the origin. For example, start (0,0), end (4,0) and origin (2,3) give an axis of
            // length 3; a height point at (3,1.5) projects to 1.5 and passes, while (3,4) projects
            // to 4 and fails.
            bool validHeightParam = heightParam >= 0 && heightParam <= heightLength;

            if (StartEndTooClose)
            {
                return;
            }

            if (OriginTooClose)
            {
                return;
            }

            if (!validHeightParam)
            {
                return;
            }

            createSketchConicCommand.StartPoint = info[0];
            createSketchConicCommand.EndPoint = info[1];
            createSketchConicCommand.TopVertPoint = info[2];
            createSketchConicCommand.ShoulderPoint = info[3];
            m_previewValid = true;
            // A valid preview positions the gizmos.
            SnapGizmoPlacements();
        }

        public override void SendPermanentCommandIfNecessary()
        {
            if (m_selectedPoints.Size == 4 && m_previewValid)
            {
                CreateSketchConicCmd cmd = new CreateSketchConicCmd(SketchExec, CreateInfoPointsFromSelectedPoints(false));
                cmd.Send();
                SketchExec.Invalidate(ValidationTypes.All);
                SketchObject.Invalidate(ValidationTypes.All);
                // Only the start point is kept, so the next conic begins from the same start.
                m_selectedPoints.SetSize(1);
               
                // The preview is undone after the real conic has been sent.
                TempSketchExec.Undo();

                Global.RepaintAllViews();
                MouseIsDown = false;
            }
            else
            {
                // For example, with two points selected a copy of the end point becomes the moving
                // origin.
                int endIndex = m_selectedPoints.Size;
                // Four points that failed the checks are kept until the last one is moved.
                if (endIndex < 4)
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


            if (CurrentCommand == null)
            {
                CurrentCommand = new CreateSketchConicCmd(TempSketchExec, null);
            }
        }

    }
}
