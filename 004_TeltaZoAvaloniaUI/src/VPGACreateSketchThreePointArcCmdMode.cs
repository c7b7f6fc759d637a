/*
 * Runs the interactive mode for drawing a sketch arc through three clicked points: the first two
 * clicks fix the arc's ends and the third sets how far it bulges. Clicks collect in
 * m_selectedPoints. SendTemporaryCommand copies them into CurrentCommand, a preview command on
 * TempSketchExec. CreateNewCommand builds the command for SketchExec from the same points and
 * records it as ActivePermanentCommand. A typed radius goes through SendKeyboardString into
 * ArcRadius and AdjustRadius, which moves only the middle point so the ends stay put, then commits
 * the arc if nothing has been sent yet. BeginMode has to run first, because ArcRadius and most
 * methods read CurrentCommand.
 */
using System;
using Teltazo;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using Global = Teltazo.VPGATopLevelObjects.Global; //enables easier use of classname for its static functions.
using System.ComponentModel;
using System.Drawing;

namespace Teltazo.AvaloniaUI
{
    public class VPGACreateSketchThreePointArcCmdMode : AbstractSketchGeometryPointCollectionCmdMode<CreateSketchThreePointArcCmd>
    {
        public VPGACreateSketchThreePointArcCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Arc:\n" +
                                       "Click First Point of Arc";

            oneSelectedPointsPrompt = "Create Arc:\n" +
                                       "Click Second Point of Arc";

            oneSelectedPointsPrompt = "Create Arc:\n" +
                                       "Click Height of Arc";

            // The three points are start, end and middle, and SendTemporaryCommand hands the arc
            // to the preview only once all three exist.
            numPointsNeeded = 3;
        }

        /// <summary>
        /// Passes straight through to CurrentCommand, so it needs the command that BeginMode
        /// creates.
        /// </summary>
        public Distance ArcRadius
        {
            get { return CurrentCommand.ArcRadius; }
            set { CurrentCommand.ArcRadius = value; }
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            // Once the third point exists, cursor motion only drags the arc's height, so snapping
            // is switched off; while the two end points are being placed it stays on.
            if (m_selectedPoints.Size > 2)
            {
                TurnOffSnapping();
            }
            else
            {
                TurnOnSnapping();
            }

            base.MouseMove(sender, mData);
        }

        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff)
                return;
        }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport);

            // The radius readout appears once the third point is placed, or after a permanent arc
            // has been sent, which is when a typed radius can take effect.
            if ((SelectedPoints.Size == 3) ||
                (ActivePermanentCommand != null))
            {
                DrawKeyboardNearCursor(ArcRadius.ToString(), "Radius= ");
            }
        }

        /*
        The middle point is not as simple as AdjustingRadius as shown in the
        CentrePointArcDialog. The edge points can not simply radiate outwards.
        They must lie in the circle described by the three 3D points that
        describe the arc.
        */
        public void AdjustRadius(bool skipExecUndo)
        {
            // Finds the circle through the current three points, then intersects two circles of
            // the typed radius centred on start and end to get candidate new centres. It keeps the
            // candidate nearer the old centre and places the middle point one radius from it,
            // along the bisector of the directions to start and end.
            IwVector3d middlePoint = CurrentCommand.MiddlePoint.Point;
            IwVector3d startPoint = CurrentCommand.StartPoint.Point;
            IwVector3d endPoint = CurrentCommand.EndPoint.Point;

            bool circleFound = false;
            
            IwVector3d circleCenter = new IwVector3d();

            // circleCenter is used only to choose between candidate centres and to orient
            // normalTemp.
            IwGeometryUtilities.CircleCenterFrom3Points3D(
                startPoint, middlePoint, endPoint, out circleFound, out circleCenter);

            // Points from the old centre toward the old middle point; the final side check
            // compares against it.
            IwVector3d normalTemp = middlePoint - circleCenter;

            double height = ArcRadius.DistanceInUnits;

            IwVector3d[] solutions = new IwVector3d[2];
            int solCount;

            // Both circles have radius height and lie in the plane with normal UnitZ, with
            // tolerance height/100000 (0.0001 for a radius of 10). When the radius is under half
            // the chord they cannot meet, for example ends (0,0) and (10,0) with radius 4, and the
            // method returns with nothing changed.
            IwGeometryUtilities.CircleCoPlanarCircleIntersect(IwVector3d.UnitZ,
                                                       startPoint, height, endPoint,
                                                       height, height / 100000,
                                                       out solCount, solutions);

            if (solCount == 0)
                return;

            IwVector3d newCenterPoint = IwVector3d.Zero;

            // A single solution is used as it is. With two, the one closer to the old centre wins,
            // so the arc stays on its side. For ends (0,0) and (10,0) with radius 13 the
            // candidates are (5,12) and (5,-12), and an old centre at (5,3) picks (5,12).
            for (int i = 0; i < solCount; i++)
            {
                if (i == 0)
                {
                    newCenterPoint = solutions[i];
                }

                if (i == 1)
                {
                    double minDist =
                        solutions[0].DistanceBetween(circleCenter);

                    if (solutions[1].DistanceBetween(circleCenter) < minDist)
                        newCenterPoint = solutions[1];
                }
            }

            IwVector3d normalStart, normalEnd;

            normalStart = startPoint - newCenterPoint;

            // A start point lying on the new centre gives no direction, so the arc is left
            // unchanged.
            if (normalStart.Length() > IwConstants.distanceEPS)
                normalStart.Unitize();
            else
                return;

            normalEnd = endPoint - newCenterPoint;

            if (normalEnd.Length() > IwConstants.distanceEPS)
                normalEnd.Unitize();

            // Averaging the two unit directions bisects the angle at the centre. With centre
            // (5,12) the directions are (-5,-12)/13 and (5,-12)/13, which unitize to (0,-1), so
            // the middle point becomes (5,-1).
            IwVector3d normal = (normalStart + normalEnd) / 2;

            normal.Unitize();

            IwVector3d newMiddlePoint = newCenterPoint + (normal * height);

            CurrentCommand.MiddlePoint.Point = newMiddlePoint;

            // Index 2 is the middle point, matching the order start, end, middle that
            // SendTemporaryCommand uses.
            UpdateSelectedPointFromInfoPoint(2, CurrentCommand.MiddlePoint);

            // Editing an arc that has already been sent gives it a radius dimension.
            if (CurrentCommand == ActivePermanentCommand)
                CurrentCommand.CreateArcDimension = true;

            CurrentCommand.UpdateCommandIfInvalid();

            // Reads back the arc edge the command produced, so the bulge side can be checked
            // against the real curve.
            IwTArray<IwSketchEdge> ets =
                       (CurrentCommand.EmbeddedSelectionCommand.Selection as
                        SketchEdgeSelection).GetSelectedEdges();

            if (ets.Size == 0)
                return;

            IwCurve crv = (ets.FirstElement as IwSketchArcEdge).Curve;

            if (crv == null)
                return;

            IwExtent1d natInt = crv.NaturalInterval;
            IwVector3d midPt = new IwVector3d();
            // The curve's midpoint is taken at parameter 0.5 of its natural interval.
            crv.EvaluatePoint(natInt.Evaluate((double)0.5), out midPt);
            IwVector3d mp = midPt - newCenterPoint;

            //The middle point got on the wrong side of the plane.  
            //So move it.
            if (mp.Dot(normalTemp) < 0)
            {
                // Subtracting mp mirrors the curve midpoint through the new centre, which puts the
                // middle point on the opposite side.
                CurrentCommand.MiddlePoint.Point = newCenterPoint - mp;
                CurrentCommand.UpdateCommandIfInvalid();
            }

            SketchObject.Invalidate(ValidationTypes.SketchConstraints);

            Global.RepaintAllViews();

            // If no permanent arc exists yet, the adjusted arc is sent here with a dimension, and
            // CreateDimension is cleared again afterwards.
            if (ActivePermanentCommand == null)
            {
                UpdateSelectedPointFromInfoPoint(2, CurrentCommand.MiddlePoint);
                CreateDimension = true;
                SendPermanentCommandIfNecessary();
                CreateDimension = false;
            }
        }

        public override string ToString()
        {
            return string.Format("Create Three Point Arc:\n" +
                                "    Click to place Start and EndIndex PointPrimitives, then determine height\n" +
                                "    Press Backspace to remove last vertex\n" +
                                "    Right Click to end");
        }

        public override IwStatus SendKeyboardString(string keyboardString)
        {
            double dValue;

            // Text that does not parse returns Error and leaves the arc as it was.
            if (ConvertStringToDoubleValue(keyboardString, out dValue) != IwParameterStatus.Success)
                return IwStatus.Error;

            keyboardString = null;

            // Notifications are suppressed while ArcRadius changes, so OnCommandPropChange ignores
            // this edit; finally restores them even if AdjustRadius throws.
            PropertyChangeNotificationTurnedOff = true;

            try
            {
                ArcRadius = new Distance(dValue);
                AdjustRadius(true);
            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }

            return IwStatus.IW_SUCCESS;
        }

        public override void SendTemporaryCommand()
        {
            // Guide lines between clicks show while points are still being placed and are hidden
            // once the arc itself previews.
            if (m_selectedPoints.Size == 3)
                DrawLinesBetweenPoints = false;
            else
                DrawLinesBetweenPoints = true;

            if (m_selectedPoints.Size > 1)
                MakeTemporaryCommandActive();

            IwTArray<IwSketchVertexCreationInfo> infoPoints =
                CreateInfoPointsFromSelectedPoints(true);

            // At two points, plain vertices at both ends go into the empty preview sketch while
            // self-snapping is on. The Size check stops them being added again on every call.
            if (m_selectedPoints.Size == 2)
            {
                SelfSnappingEnabled = true;

                if (TempSketchExec.Sketch.GetVertices().Size == 0)
                {
                    new IwSketchVertex(TempSketchExec.Sketch).Point =
                        infoPoints[0].Point;

                    new IwSketchVertex(TempSketchExec.Sketch).Point =
                        infoPoints[1].Point;
                }
            }

            if (m_selectedPoints.Size < 3)
                return;

            SelfSnappingEnabled = false;

            IwTArray<IwSketchVertex> verts = TempSketchExec.Sketch.GetVertices();

            // The two helper vertices are disposed once the third point arrives, before the arc
            // goes into the preview sketch.
            if (verts.Size == 2)
                foreach (IwSketchVertex vert in verts)
                    vert.Dispose();

            if (FirstTwoPointsAreTooClose())
                return;

            CurrentCommand.StartPoint = infoPoints[0];
            CurrentCommand.EndPoint = infoPoints[1];
            CurrentCommand.MiddlePoint = infoPoints[2];

            PropertyChangeNotificationTurnedOff = true;

            try
            {
                base.SendTemporaryCommand();
            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }
        }

        public override CreateSketchThreePointArcCmd CreateNewCommand()
        {
            CreateSketchThreePointArcCmd cmd = new
                CreateSketchThreePointArcCmd(SketchExec, CreateInfoPointsFromSelectedPoints(false));

            cmd.CreateArcDimension = CreateDimension;
            // Reads CurrentCommand, so the tangent setting of the preview carries over to the sent
            // arc.
            cmd.CreateTangentArc = CurrentCommand.CreateTangentArc;

            ActivePermanentCommand = cmd;

            return cmd;
        }

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // A new preview command is made only when none exists, so a repeated BeginMode keeps
            // the existing arc settings.
            base.BeginMode(null);

            if (CurrentCommand == null)
            {
                IwVector3d startPoint = new IwVector3d();
                Guid vertId = new Guid();

                var info =
                    new IwSketchVertexCreationInfo(startPoint, vertId,
                                TopologyType.Unknown);

                CurrentCommand = new CreateSketchThreePointArcCmd(TempSketchExec);
            }
        }
    }
}
