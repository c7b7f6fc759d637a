/*
 * Drives the interactive creation of an angle constraint in a sketch, either on a single arc or
 * between two lines. MouseMove keeps the last entry of SelectedPoints on the edge under the
 * cursor. MouseUp reads that list to decide one of three things: finish with an arc, lock in a
 * first line, or finish with a second line. SendCommand measures the current angle from the picked
 * geometry, stores it with the edge IDs on the CreateSketchAngleConstraintCmd, sends it and
 * invalidates the sketch. BeginMode must run before any click, since the angle and edge ID
 * properties read straight from the command it creates; EndMode disposes that command and clears
 * the selection.
 */
using System;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;
namespace Teltazo.CoreSketch
{

    /// <summary>
    /// Supports the Creation of a Angle Constraint edge
    /// </summary>
    public class VPGACreateSketchAngleConstraintCmdMode : VPGACreateSketchConstraintCmdMode
    {
        /// <summary>
        /// Backing command for every angle, edge ID and property-grid value this mode shows; it is
        /// null before BeginMode and after EndMode.
        /// </summary>
        private CreateSketchAngleConstraintCmd createSketchAngleConstraintCmd;

        public AbstractSketchingCmd CurrentCommand
        {
            get { return createSketchAngleConstraintCmd; }
            set
            {
                // Any value that is not a CreateSketchAngleConstraintCmd leaves the field null;
                // each non-null assignment attaches OnCommandPropChange to that command's
                // PropertyChanged event.
                createSketchAngleConstraintCmd = value as CreateSketchAngleConstraintCmd;
                if (createSketchAngleConstraintCmd != null)
                    createSketchAngleConstraintCmd.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnCommandPropChange);
            }
        }

        public VPGACreateSketchAngleConstraintCmdMode()
            : base()
        {
            // Only the zero-selection prompt is set here; RequirePickEdges is what lets MouseMove
            // pick edges at all.
            zeroSelectedPointsPrompt = "Angle Constraint:\nClick two lines or an arc.";
            this.RequirePickEdges = true;
            this.FirstPoint = true;
        }

        public double AngleDegree
        {
            // These properties read and write the command directly, so they throw a null reference
            // exception until BeginMode has created it and after EndMode has cleared it.
            get { return createSketchAngleConstraintCmd.AngleDegree; }
            set { createSketchAngleConstraintCmd.AngleDegree = value; }
        }

        int Edge0_ID
        {
            get { return createSketchAngleConstraintCmd.Edge0_ID; }
            set { createSketchAngleConstraintCmd.Edge0_ID = value; }
        }
        int Edge1_ID
        {
            get { return createSketchAngleConstraintCmd.Edge1_ID; }
            set { createSketchAngleConstraintCmd.Edge1_ID = value; }
        }


        public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            // Runs on the command's PropertyChanged event, and only a change to AngleDegree leads
            // to Update. Anything raised while SendCommand has PropertyChangeNotificationTurnedOff
            // set is ignored, so its own angle assignment never calls Update.
            if (CurrentCommand == null) return;

            if (PropertyChangeNotificationTurnedOff)
                return;

            if (propChangeArg.PropertyName == "AngleDegree")
                createSketchAngleConstraintCmd.Update();
        }


        //
        // Overrides
        //
        public override string ToString()
        {
            // string.Format is given no arguments, so the help text is returned as written.
            return string.Format("Angle Constraint:\n" +
                                 "   Click two lines to specify the angle between them, or click an arc to specify its angle.\n" +
                                 "    Right Click to end.\n" +
                                 "    Warning: Does not handle multiples of 180 degrees");
        }

        /// <summary>
        /// Renders the edges for selection
        /// </summary>
        /// <param name="viewport"></param>
        public override void Render(Teltazo.VPGATopLevelObjects.Viewport viewport)
        {
            base.Render(viewport);
        }


        //Gets called when you left click in the viewport
        //
        public override void MouseUp(object sender, IwMouseData mData)
        {
            // A click acts on whatever MouseMove last stored. With one entry, that entry is the
            // hovered first pick. With two entries, the first is the locked line and the last is
            // the currently hovered edge.
            MouseIsDown = false;

            // Can accept a line:
            //      1. get Edge0 as a line
            //      2. add so that another line must be selected
            //
            if (base.SelectedPoints.Size == 1)
            {
                // A click that hits no object clears the list, so the next MouseMove starts again
                // with a fresh first entry.
                IwSelectedPoint sp = base.SelectedPoints.FirstElement;

                // Should select a line or arc...
                //
                if (sp.objectHit != null)
                {
                    IwSketchEdge se = sp.subObjectHit as IwSketchEdge;
                    if (se != null)
                    {
                        // Edge0_ID is written for any edge. An arc then finishes the constraint on
                        // this same click, while a line only waits for a second line.
                        Edge0_ID = se.UniqueId;

                        // Arc accepted...
                        //
                        if (IwSketchEdgeType.Arc == se.CurveType)
                        {
                            // SendCommand sees exactly one entry here and measures the arc's own
                            // angle; Accept follows once the command has been sent.
                            SendCommand();
                            Accept();
                        }
                        else if (IwSketchEdgeType.Line == se.CurveType)
                        {
                            // add so that another line must be selected
                            //
                            int count = SelectedPoints.Size;
                            // Duplicating the single entry grows the list to two, so later
                            // MouseMove calls overwrite only the copy and the first line stays at
                            // index 0. For example, click line A and hover line B, and the list
                            // reads [A, B].
                            SelectedPoints.Add(SelectedPoints[count - 1]);
                        }
                    }
                }
                else
                    base.SelectedPoints.ReSet();
            }

            // Two lines need to be selected
            //
            else if (base.SelectedPoints.Size == 2)
            {
                // Only the last entry is tested. A click on anything but a line leaves both
                // entries in place, so the user can try again.
                IwSelectedPoint sp = base.SelectedPoints.LastElement;

                // Should only select a line...
                //
                if (sp.objectHit != null)
                {
                    IwSketchEdge se = sp.subObjectHit as IwSketchEdge;
                    if (se != null)
                    {
                        if (IwSketchEdgeType.Line == se.CurveType)
                        {
                            // With both IDs stored, SendCommand reads the two entries for geometry
                            // before Accept runs.
                            Edge1_ID = se.UniqueId;
                            SendCommand();
                            Accept();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Fine tune the position on mouse move. Give visual feedback of mouse.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="mData"></param>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            // Hover hits are cleared on each move. The new pick, hit or miss, becomes the first
            // entry if the list is empty and otherwise replaces the last entry.
            Global.ClearSelectionHits();

            
            IwSelectionType selType = IwSelectionType.SELECTED;
            if (RequirePickEdges)
            {
                IwSelectedPoint sp = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.EDGE, selType, Global.ActiveViewport);

                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(sp);
                else
                    SelectedPoints.LastElement = sp;
            }
        }

        /// <summary>
        /// Applies the command
        /// </summary>
        public override void SendCommand()
        {
            // In this mode, a single entry reaches SendCommand only from the arc branch of
            // MouseUp.
            if (SelectedPoints.Size == 1 && SelectedPoints.FirstElement != null)
            {
                IwSketchEdge seArc = SelectedPoints.FirstElement.subObjectHit as IwSketchEdge;
                IwTArray<IwSketchVertex> verts = new IwTArray<IwSketchVertex>();

                seArc.GetSketchVertices(verts);

                // Both vectors start at the next-to-last vertex of the arc and point to its first
                // and last vertices; the angle between them in degrees becomes AngleDegree.
                IwVector3d v0 = verts.FirstElement.Point - verts.NextToLastElement.Point;
                IwVector3d v1 = verts.LastElement.Point - verts.NextToLastElement.Point;

                // The flag brackets both the assignment and Send, so OnCommandPropChange does not
                // call Update for this change.
                PropertyChangeNotificationTurnedOff = true;
                AngleDegree = v0.AngleBetweenInDegrees(v1);
                CurrentCommand.Send();
                PropertyChangeNotificationTurnedOff = false;
                
                // Marks every validation type except Setup and Selection as stale on the sketch
                // executor and on the sketch object.
                this.SketchExec.Invalidate(ValidationTypes.ALL & ~(ValidationTypes.Setup | ValidationTypes.Selection));
                this.SketchObject.Invalidate(ValidationTypes.ALL & ~(ValidationTypes.Setup | ValidationTypes.Selection));

            }
            else if (SelectedPoints.Size == 2 && SelectedPoints.FirstElement != null && SelectedPoints.LastElement != null)
            {
                IwSketchEdge se0 = SelectedPoints.FirstElement.subObjectHit as IwSketchEdge;
                IwSketchEdge se1 = SelectedPoints.LastElement.subObjectHit as IwSketchEdge;

                double[] A0 = new double[4];
                double[] A1 = new double[4];
                double[] dist = new double[4];
                int retCount;

                // Finds the closest points between the two segments with a tolerance of 1e-6, and
                // A0[0] and A1[0] are read below as the position of that point along each line.
                // Any count other than exactly one returns early, skipping the repaint and the ID
                // reset at the end of this method.
                IwGeometryUtilities.SegmentSegmentClosestPoint(se0.StartPoint, se0.EndPoint, se1.StartPoint, se1.EndPoint, 1.0e-6, out retCount, A0, A1, dist);

                if (retCount != 1) return;

                IwVector3d l0 = se0.EndPoint - se0.StartPoint;
                IwVector3d l1 = se1.EndPoint - se1.StartPoint;

                IwVector3d v000 = se0.StartPoint;
                IwVector3d v001 = se0.EndPoint;
                IwVector3d v100 = se1.StartPoint;
                IwVector3d v101 = se1.EndPoint;



                // Make sure the line pair are connected head to tail
                //
                if (A0[0] < 0.5)
                {
                    // Flip Line 0
                    l0 = -l0;
                    v000 = se0.EndPoint;
                    v001 = se0.StartPoint;

                    IwSketchVertex swp = se0.SketchVertices.LastElement;
                    se0.SketchVertices.LastElement = se0.SketchVertices.FirstElement;
                    se0.SketchVertices.FirstElement = swp;
                }
                if (A1[0] > 0.5)
                {
                    // Flip Line 1
                    l1 = -l1;
                    v100 = se1.EndPoint;
                    v101 = se1.StartPoint;

                    IwSketchVertex swp = se1.SketchVertices.LastElement;
                    se1.SketchVertices.LastElement = se1.SketchVertices.FirstElement;
                    se1.SketchVertices.FirstElement = swp;
                }

                // Find the vector which is mutually orthagonal to OP
                //
                double c_NewtonLikeIterF1 = (v100.x - v101.x) * (v000.y - v001.y) - (v100.y - v101.y) * (v000.x - v001.x);

                //
                // Find the component of the orthogonal vector along OP
                //
                double c_NewtonLikeIterF0 = (v000.x - v001.x) * (v101.x - v100.x) + (v000.y - v001.y) * (v101.y - v100.y);

                // Only x and y enter these terms, so any z component is ignored.
                double dot = c_NewtonLikeIterF0;
                double cross = c_NewtonLikeIterF1;

                double result = Math.Atan2(cross, dot);

                PropertyChangeNotificationTurnedOff = true;

                // A negative result, as in both examples above, swaps the two edge IDs and keeps
                // only the magnitude, so -135 is stored as 135 with the edges in reversed order.
                AngleDegree = IwMath.RadiansToDegrees(result);
                if (AngleDegree < 0.0)
                {
                             // The acute angle was chosen, not obtuse
                             // Swap Edge0_ID and Edge1_ID to make it so geo moves property
                    int temp = Edge0_ID;
                    Edge0_ID = Edge1_ID;
                    Edge1_ID = temp;

                    AngleDegree = Math.Abs(AngleDegree);
                }

                // Send runs with the final non-negative angle and the possibly swapped IDs, still
                // inside the notification-off bracket.
                CurrentCommand.Send();
               

                PropertyChangeNotificationTurnedOff = false;

                
                this.SketchExec.Invalidate(ValidationTypes.ALL & ~(ValidationTypes.Setup | ValidationTypes.Selection));
                this.SketchObject.Invalidate(ValidationTypes.ALL & ~(ValidationTypes.Setup | ValidationTypes.Selection));
            }

            Global.RepaintAllViews();
            MouseIsDown = false;
            // Both IDs go back to -1 on every call that reaches this point, whichever branch ran,
            // so the next selection starts from unset edges.
            Edge0_ID = -1;
            Edge1_ID = -1;
        }

        /// <summary>
        /// Sets up the mode for usage
        /// </summary>
        /// <param name="workingCommand"></param>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // The command is created only when none exists, with both edge IDs at -1 and an
            // initial angle of 1.0, and is then shown in the property grid.
            if (CurrentCommand == null)
                CurrentCommand = new CreateSketchAngleConstraintCmd(this.SketchExec, -1, -1, 1.0);

            // Caches the world-space size of one pixel in the active viewport, measured at the
            // origin, in dOnePixelDistance.
            this.dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);

            GlobalFramework.UICallback.SetPropertyGridObject(this.CurrentCommand);
        }

        /// <summary>
        /// Clean up after the mode is advanced
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            // Base cleanup runs first. The property grid then returns to the edited sketch object,
            // which is null if the editing object is not a VPGASketchObject. Finally the command
            // is disposed and dropped, and the selection list is emptied.
            base.EndMode(cancelCommand);

            GlobalFramework.UICallback.SetPropertyGridObject(GlobalFramework.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand != null) CurrentCommand.Dispose();
            CurrentCommand = null;
            base.SelectedPoints.ReSet();
        }
    }
}
