using System;
using System.Diagnostics;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Wk = System.Windows.Threading;
using Boolean = System.Boolean;
using System.ComponentModel;
using System.Linq;

using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.CoreSketch
{
    //*******************************************************************************
    /// <summary>
    ///  The VPGASketchFilletCmdMode class calls the sketch fillet command when 
    ///  the app calls the CurrentCommand setter.
    /// </summary>
    //*******************************************************************************
    public class VPGASketchFilletCmdMode : AbstractCommandMode
    {
        /// <summary>
        ///  the sketch fillet command
        /// </summary>
        public SketchFilletCmd sketchFilletCommand;

        /// <summary>
        ///  This implements the abstract CurrentCommand getter in AbstractCommandMode. 
        ///  Getter just returns this.sketchFilletCommand.
        /// </summary>
        public override AbstractSubObjectCommand CurrentCommand
        {
            // Returns the command stored by the setter, or null when the value assigned was not a
            // SketchFilletCmd.
            get { return sketchFilletCommand; }
            set
            {
                // The "as" cast yields null for any other command type, so the subscription on the
                // next line would then throw.
                sketchFilletCommand = value as SketchFilletCmd;
                // Each assignment adds another handler and none is removed here, so assigning the
                // same command twice makes every change run Update and repaint twice.
                sketchFilletCommand.PropertyChanged += OnCommandPropChange;
            }
        }

        /// <summary>
        ///  VPGASketchFilletCmdMode constructor.
        /// </summary>
        public VPGASketchFilletCmdMode() {}

        /// <summary>
        ///  This method is called when the val of one of its properties change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="propChangeArg"></param>
        public new void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            ((InteractiveCommand)sketchFilletCommand).Update();
            // Invalidating only the graphical state is enough for the new fillet to be drawn on
            // the next repaint.
            SketchObject.Invalidate(ValidationTypes.Graphical);
            Global.RepaintAllViews();
        }

        /// <summary>
        ///  This method is called when the Accept button is pressed
        ///  for the CommandPanel.
        /// </summary>
        public override void Accept()
        {
            // Accept leaves the mode by popping it, and the repaint follows so the scene no longer
            // shows the mode's state.
            CmdModeManager.PopCommandMode();
        
            // Repaint Scene
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Clearing the property grid stops it from showing the fillet command once this mode ends.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            GlobalFramework.UICallback.SetPropertyGridObject(null);
        }

    } // end class VPGASketchFilletCmdMode : AbstractCommandMode

    /// <summary>
    /// Base for modes that build a sketch from picked points: a temporary sketch executive holds
    /// the preview curves and the derived class decides when to send the permanent command.
    /// </summary>
    public abstract class VPGACreateSketchBaseCmdMode : VPGAAbstractPointCollectionCmdMode
    {
        protected IwTArray<double> doubleData;
        protected IwTArray<int> intData;
        /// <summary>
        /// Count of points that completes the command; MouseUp in move mode only adds a point while
        /// the list is shorter than this.
        /// </summary>
        protected int numPointsNeeded;
        /// <summary>
        /// Holds the preview curves. Render, AxisSnap, AngleSnap and RemoveLastPoint use it without
        /// a null check, so it must be set before any input arrives and must not be used after
        /// EndMode sets it to null.
        /// </summary>
        protected VPGASubObjectCommands.SketchExecutive tempSketchExec;
        public bool PropertyChangeNotificationTurnedOff = false;
        public abstract void SendTemporaryCommand();
        public abstract void SendPermanentCommandIfNecessary();
        public virtual AbstractSketchingCmd CurrentCommand { get; set; }

        #region AbstractCommandMode
        /// <summary>
        /// The mode keeps command focus for as long as it is active.
        /// </summary>
        public override bool HasCommandFocusLocked()
        {
            return true;
        }
        /// <summary>
        /// Sticky: the mode stays active after one shape is finished, so FinishCommand has to pop
        /// it explicitly.
        /// </summary>
        public override bool IsStickyCommand()
        {
            return true;
        }
        #endregion

        /// <summary>
        /// Draws the preview curves from the temporary sketch, then the picked points as red
        /// markers.
        /// </summary>
        public override void Render(VPGATopLevelObjects.Viewport viewport)
        {
            if (tempSketchExec.Sketch != null)
            {
                Gfx.Black();
                // Curves are refreshed before tessellation so the preview matches the latest
                // temporary command.
                tempSketchExec.Sketch.UpdateCurves();
                foreach (IwCurve curve in tempSketchExec.Sketch.GetCurves())
                {
                    IwTArray<double> curveRenderParams = new IwTArray<double>();
                    IwTArray<IwVector3d> curveRenderPoints = new IwTArray<IwVector3d>();
                    // Tessellated in the curve's own sketch coordinates, so every point is mapped
                    // through the sketch plane before it is added as world geometry.
                    curve.Tessellate(curve.NaturalInterval,
                                     0.0, 5, 10, curveRenderParams, curveRenderPoints);
                    // The placement is taken from the main sketch, not the temporary one, so both
                    // sketches are taken to share one plane.
                    IwAxis2Placement sketchPlacement = SketchExec.Sketch.m_sketchPlane;
                    for (int i = 0; i < curveRenderPoints.Size; ++i)
                    {
                        curveRenderPoints[i] = sketchPlacement.TransformPoint(curveRenderPoints[i]);
                    }
                    VPGATopLevelObjects.Viewport.AddTemporaryGeometry(curveRenderPoints, System.Drawing.Color.Black, false);
                }
            }


            if (SelectedPoints.Size > 0)
            {
                for (int i = 0; i < SelectedPoints.Size; ++i)
                {
                    // Markers are drawn three pixels larger than the vertex size so they stand out
                    // from normal vertices.
                    viewport.DrawScreenSpacePoint(SelectedPoints[i].point, Global.PlatformSettings.VertexSizePixels + 3, (VPGATopLevelObjects.IwColor)Colors.Red);
                }
            }
        }

        public void FinishCommand()
        {
            // The point lists are reset both before and after the sketch is invalidated, so
            // nothing that runs during invalidation sees stale picks.
            SelectedPoints.ReSet();
            PreviousSelectedPoints.ReSet();

            // Turn on edges again.
            SketchObject.HideEdges = false;
            // Recompute the sketch object.
            SketchObject.Invalidate(ValidationTypes.Graphical);

            // Clear the point collection & reset command settings.
            SelectedPoints.ReSet();
            PreviousSelectedPoints.ReSet();

            // The mode is popped only when the current mode is not the sub-object selection mode,
            // so that mode is never popped by mistake.
            if (!(CmdModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
                CmdModeManager.PopCommandMode();

            // Repaint Scene
            Global.RepaintAllViews();
        }

        public override void MouseDown(object sender, IwMouseData mData)
        {
            // Snap indicator flags are cleared on every press so a previous snap does not carry
            // over to the new point.
            ParallelAndPerpendicular = false;
            AxisSnapped = false;

            // When control keys consume the press, MouseIsDown stays unchanged and no repaint
            // happens.
            if (ProcessControlKeys(true))
                return;

            // Mouse is currently down.
            MouseIsDown = true;

            // Repaint Scene
            Global.RepaintAllViews();

        }

        /// <summary>
        ///  This function handles the processing of a mouse up event, and should be
        ///  overriden in inherited classes as necessary.
        /// </summary>
        /// <param name="sender">The viewport, which sent this event</param>
        /// <param name="mData">The mouse args, which determine a mouse event</param>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            // Right-button releases are ignored completely, so they never send a permanent
            // command.
            if (mData.RightButton)
                return;

            // When a move ends, all move state is cleared and the sketch selection is dropped
            // before the release point is picked again.
            if(s_InMoveMode)
            {
                s_InMoveMode = false;
                s_TempMovePoint = null;
                s_TransformCommand = null;
                (SketchObject.AbsExecutive as VPGASubObjectCommands.SketchExecutive).CurrentSelection = null;

                // Process mouse movement 
                IwMouseData aMouseData = mData;
                // Zero leaves the projection plane type at its default unless the command sketches
                // in the view plane.
                IwProjectionPlaneType aProjectionPlaneType = 0;
                if (CurrentCommand.SketchInViewPlane)
                    aProjectionPlaneType = IwProjectionPlaneType.ViewCamera;
                IwSelectedPoint aSelectedPoint2;

                // Pick a 3D model referenced curve than 2D plane
                IwSelectionType aRequiredSelectionType = IwSelectionType.ProjectionPlane;

                // With reference geometry present, the pick targets curves of the 3D model instead
                // of the projection plane.
                if (SketchObject.ReferenceGeometry != null)
                    aRequiredSelectionType = IwSelectionType.Curve;


                // Old selection hits are cleared so PickAndSnap starts from the current cursor
                // only.
                Global.ClearSelectionHits();

                // SelectedPoints is passed in so snapping can relate the new pick to the points
                // already chosen.
                aSelectedPoint2 = new Selection(
                            aMouseData.X,
                            aMouseData.Y,
                            aProjectionPlaneType, aRequiredSelectionType,
                            Global.ActiveViewport)
                            {
                                SubObjPickingFilter = GetSubObjectFilter()
                            }
                            .PickAndSnap(SketchObject.SnappingParameters, SelectedPoints);

                // First click -- Does sketch have any points?
                if (SelectedPoints.Size == 0)
                {
                    // Add this point to define the command.
                    SelectedPoints.Add(aSelectedPoint2);
                }
                else if (SelectedPoints.Size > 0 && SelectedPoints.Size < numPointsNeeded && !base.FirstPoint)
                {
                    // Add this point to define the command.
                    SelectedPoints.Add(aSelectedPoint2);
                }
                // Update the point collection with the new selection.
                SelectedPoints[SelectedPoints.Size - 1] = aSelectedPoint2;
            }

            // Send permanent command if we have all of our points.
            // Note: It doesn't make sense for a sticky command to send a permanent command at 
            // this point, so this is now the reponsibility of the code which is calling the base class!
            SendPermanentCommandIfNecessary();

            // Mouse is no longer down.
            MouseIsDown = false;

        }

        /// <summary>
        ///  This function sends the permanent sketching command, to the FI, and is overridden
        ///  as necessary in derived classes.
        /// </summary>
        /// <param name="closingCurve">A flag denoting whether this curve should be closed, or not.</param>
        public virtual void SendPermanentCommand(Boolean closingCurve) { }

        /// <summary>
        /// Builds the sub-object pick filter from the sketch's snapping switches. It returns zero,
        /// meaning no sub-object types, when SketchObject is null or every switch is off.
        /// </summary>
        public IwSubObjectFilterType GetSubObjectFilter()
        {
            // Flags are OR-ed, so with vertex and edge snapping both on the filter becomes
            // VertexFilter | EdgeFilter.
            IwSubObjectFilterType gsof = 0;

			if (SketchObject != null)
			{
				if(SketchObject.VertexSnapping)
                    gsof |= IwSubObjectFilterType.VertexFilter;
				if(SketchObject.EdgeSnapping)
					gsof |= IwSubObjectFilterType.EdgeFilter;
				if (SketchObject.FaceSnapping)
					gsof |= IwSubObjectFilterType.FaceFilter;
			}

            return gsof;
        }

        /// <summary>
        /// Updates the rubber-band point: picks, applies the snaps in order, converts back to world
        /// coordinates and resends the temporary command.
        /// </summary>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            // Process mouse movement 
            IwMouseData aMouseData   = mData;
            // Unlike MouseUp, this path never switches to the view-camera plane.
            IwProjectionPlaneType aProjectionPlaneType = 0;

            // While moving, pointer handling is left entirely to the move routine.
            if (s_InMoveMode)
            {
                ProcessMouseMoveInMoveMode(aMouseData);
                return;
            }

            // Pick a 3D model referenced curve over 2D plane
            IwSelectionType aRequiredSelectionType = IwSelectionType.ProjectionPlane;

            // As in MouseUp, reference geometry makes curves the pick target.
            if( SketchObject.ReferenceGeometry != null )
                aRequiredSelectionType = IwSelectionType.Curve;

            Global.ClearSelectionHits();

            IwSelectedPoint aSelectedPoint2 = new Selection(
                aMouseData.X,
                aMouseData.Y,
                aProjectionPlaneType, aRequiredSelectionType,
                Global.ActiveViewport)
                {
                    SubObjPickingFilter = GetSubObjectFilter()
                }
                .PickAndSnap(SketchObject.SnappingParameters, SelectedPoints);
                       
            // Are we still prepicking this point?
            if (SelectedPoints.Size == 0)
            {
                // The first move creates the rubber-band point. After that the last entry is
                // overwritten, so the final entry always follows the cursor.
                SelectedPoints.Add(aSelectedPoint2);
            }
            else
            {
                // The last entry is the point being placed; earlier entries are fixed picks.
                SelectedPoints[SelectedPoints.Size - 1] = aSelectedPoint2;
            }

            // Process the left mouse button. If the left mouse button is down and the user is holding
            // either the shift or control key down, process the same way as a left mouse up click.
            if (aMouseData.LeftButton)
            {
                // Is any one pressing control or shift key along with the left mouse button.
                if (VPGAGraphManager.WindowsInterface.NativeMethods.IsKeyDown(VPGAGraphManager.WindowsInterface.WindowsKey.Control) ||
                    VPGAGraphManager.WindowsInterface.NativeMethods.IsKeyDown(VPGAGraphManager.WindowsInterface.WindowsKey.Shift))
                {
                    // Dragging with Ctrl or Shift held acts as a fresh press, and the list is cut
                    // to one point so the shape starts again from this position.
                    MouseDown(sender, mData);
                    SelectedPoints.SetSize(1);
                    return;
                }
            }

            // Transform the point to the sketch plane
            IwAxis2Placement axes = SketchExec.Sketch.m_sketchPlane;
            IwVector3d point = aSelectedPoint2.point;
            // Snapping works in sketch-local coordinates, so the world pick is mapped into the
            // sketch first and mapped back at the end.
            point = SketchObject.NodePlacement.InvertPoint3d(point);

            // Snapping needs to come after everything else is settled.
            if (SketchObject != null)
            {
                Boolean isVertexSnapped = false;
                if (SketchObject.VertexSnapping)
                {
                    // Get world tolerance
                    // Find the closest vertex in the RubberGraph.  If one exists 
                    // within the specified tolerance, snap this point to the closest 
                    // point.
                    IwSketchVertex snappedVertex;
                    // A vertex hit wins outright: the other snaps are skipped so the exact vertex
                    // position is kept.
                    if (isVertexSnapped = VertexSnap(ref point, out snappedVertex))        
                    {
                        aSelectedPoint2.subObjectHit = snappedVertex;
                    }
                    else
                    {
                        // The hit is cleared when no vertex is near, so an earlier vertex is not
                        // reported as the snapped one.
                        aSelectedPoint2.subObjectHit = null;
                    }
                }
                if (!isVertexSnapped)
                {
                    // The remaining snaps run in a fixed order, each starting from the previous
                    // result, so a later snap can override an earlier one, and the grid snap comes
                    // last.
                    if (SketchObject.ViewportVertexAlignmentSnapping)
                    {
                        // Get world tolerance
                        // Find the closest vertex in the RubberGraph.  If one exists 
                        // within the specified tolerance, snap this point's X or Y 
                        // coordinate to that of the closest point’s X or Y coordinate.
                        VertexAlignmentSnap(ref point, axes);
                    }

                    if (SketchObject.AxisSnapping)
                    {
                        // Force the X or Y coordinate to take on the value of either
                        // the last selected point, or either of the points previous to it, 
                        // if the X or Y coordinate falls within the world tolerance of 
                        // that point.
                        AxisSnap(ref point);
                    }

                    if (SketchObject.AngleSnapping)
                    {
                        // Force the line to a number of specified incremental degrees.  
                        // If the world coordinate of the specified point falls within 
                        // the world tolerance, snap the point to the specified angle 
                        // coordinate.
                        AngleSnap(ref point);
                    }

                    // Snap this point to the nearest grid point, if the coordinate of the 
                    // specified point is within the 20 pixel tolerance.
                    GridSnap(ref point);

                }

                // The snapped local point is mapped back to world space before the temporary
                // command is sent.
                aSelectedPoint2.point = SketchObject.NodePlacement.TransformPoint(point);
                
                // Sent on every move so the preview follows the cursor.
                SendCommand();
            }

            // Repaint Scene
            Global.RepaintAllViews();
        }

        public override void KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back)
            {
                // Backspace undoes the most recent point.
                RemoveLastPoint();
            }
        }

        /// <summary>
        /// Pops one temporary preview command. It drops the last pick while more than one point
        /// remains; with one point left it undoes the main sketch's temporary step instead and
        /// keeps the point.
        /// </summary>
        public virtual void RemoveLastPoint()
        {
            if (tempSketchExec.CommandStack.Commands.Count > 0)
            {
                tempSketchExec.Undo(CommandStack.StackChangeType.StackChangeTemporaryPop);
            }

            // The point list is never emptied here, because the rubber-band point has to remain.
            if (m_selectedPoints.Size > 1)
            {
                m_selectedPoints.RemoveLast();
            }
            else if (m_selectedPoints.Size == 1)
            {
                // Invalidating both the executive and the feature is needed so the graph manager
                // receives the updated node.
                SketchExec.Undo(CommandStack.StackChangeType.StackChangeTemporaryPop);

                // Invalidate the sketch executive
                SketchExec.Invalidate(ValidationTypes.Graphical);

                // Invalidate the Feature so that updated VGNode gets passed to VGManager
                SketchObject.Invalidate(ValidationTypes.Graphical);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        protected bool GridSnap(ref IwVector3d point)
        {
            // Tolerance is 20 screen pixels in world units. For example, at 0.05 world units per
            // pixel the point must lie within 1.0 of the grid point.
            double factor = 20 * Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point);

            // Round the current point to the next whole-number grid point.
            IwVector3d newPoint = new IwVector3d(Math.Round(point.x), Math.Round(point.y), 0); 

            // If the world coordinates of the specified point falls within the 
            // world tolerance, this point has been grid-snapped.
            if (newPoint.DistanceBetween(point) < factor)
            {
                point = newPoint;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Snaps the point to the horizontal or vertical line through the next-to-last temporary
        /// vertex, which is the last fixed point because the final vertex is the cursor point.
        /// </summary>
        protected bool AxisSnap(ref IwVector3d point)
        {
            double factor = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point); 
            // The tolerance is set in pixels. For example, a tolerance of 10 at 0.02 world units
            // per pixel gives 0.2 world units.
            double wtol = SketchObject.SnappingTolerance * factor;

            IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
            tempSketchExec.Sketch.GetVertices(vertices);     

            // With fewer than two vertices there is no earlier point to line up with.
            if (vertices.Size < 2) return false;

            IwSketchVertex prevVertex = vertices.NextToLastElement;
            if (prevVertex != null)
            {
                IwVector3d prevPoint = prevVertex.Point;
                IwVector3d diff = point - prevPoint;
                // A zero difference means the point lies on the previous vertex, and no axis is
                // tested.
                if (!diff.IsZeroVector())
                {
                    // Try the X and Y axes.
                    for (Int32 ii = 0; ii < 2; ++ii)
                    {
                        IwVector3d testAxis = new IwVector3d(0,0,0);
                        // Pass 0 tests the X axis and pass 1 the Y axis; the first one within
                        // tolerance wins.
                        testAxis[ii] = 1.0;

                        Double dist;
                        IwGeometryUtilities.LinePointDistance(prevPoint, testAxis, point, out dist);

                        if (dist < wtol)
                        {
                            // Projects the difference onto the axis, which keeps only the distance
                            // along that axis.
                            diff = testAxis*diff.Dot(testAxis);    
                            point = prevPoint + diff;

                            IwAxis2Placement axes = tempSketchExec.Sketch.m_sketchPlane;
                            IwVector3d prevWPoint = axes.TransformPoint(prevPoint);
                            IwVector3d pointWPoint = axes.TransformPoint(point);

                            // The world point is snapped to the specified axis, 
                            Global.ActiveViewport.DrawDottedLine(prevWPoint, pointWPoint, 
                                5 * factor, 5 * factor, 3 * factor, (VPGATopLevelObjects.IwColor)Colors.Red);

                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Snaps the new segment direction to multiples of SnappingAngleDeg, measured from the
        /// previous segment, or from +X when only one segment exists.
        /// </summary>
        protected bool AngleSnap(ref IwVector3d point)
        {
            double factor = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point);
            double wtol = SketchObject.SnappingTolerance* factor;

            bool snapped = false;

            IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
            tempSketchExec.Sketch.GetVertices(vertices);   

            Int32 nVertices = vertices.Size;
            if (nVertices < 2) return false;

            IwVector3d pPoint;
            IwVector3d ppPoint;
            IwVector3d stepVector;

            // With three or more vertices the reference direction is the last fixed segment. If
            // that segment has zero length, the vertex before it is used; that lookup needs at
            // least four vertices.
            if (nVertices > 2)
            {
                pPoint = vertices[nVertices - 3].Point;     
                ppPoint = vertices[nVertices - 2].Point;

                if (pPoint == ppPoint)
                {
                    pPoint = nVertices > 3 ? vertices[nVertices - 4].Point : ppPoint - new IwVector3d(1,0,0);
                }

                stepVector = ppPoint - pPoint;
            }
            else
            {
                ppPoint = vertices[nVertices - 2].Point;
                stepVector = new IwVector3d(1,0,0);
            }


            IwVector3d diff = point - ppPoint;

            /// Determine the angle between the diff vector and the base direction vector stepVector
            double ang1 = diff.AngleBetweenInDegrees( stepVector ) + CurrentCommand.SnappingAngleDeg/2; 

            /// Remove all the multiples of the base angle from ang1
            double ang = IwMath.DegreesToRadians( ang1 - ang1 % CurrentCommand.SnappingAngleDeg) ;

            /// Rotate the stepVector by ang degrees about the z-axis.
            double rotatedX = Math.Cos(ang)*stepVector.x - Math.Sin(ang)*stepVector.y;
            // Rotates the reference direction in the sketch plane about z.
            double rotatedY = Math.Sin(ang)*stepVector.x + Math.Cos(ang)*stepVector.y;
            IwVector3d dirVec = new IwVector3d( rotatedX,rotatedY,0 );
            
            // The length is checked before unitizing so a zero vector is never divided by its own
            // length.
            if ((dirVec.Length() > 1e-12)) {
                dirVec.Unitize();
            }

            Double gap;
            IwGeometryUtilities.LinePointDistance(ppPoint, dirVec, point, out gap);
            if (gap < wtol)
            {
                diff = dirVec * diff.Dot(dirVec);
                point = ppPoint + diff;

                IwAxis2Placement axes = SketchExec.Sketch.m_sketchPlane;
                IwVector3d prevWPoint = axes.TransformPoint(ppPoint);
                IwVector3d pointWPoint = axes.TransformPoint(point);

                // The world point is snapped to the specified axis, 
                Global.ActiveViewport.DrawDottedLine(prevWPoint, pointWPoint, 
                    2, 2, 1, (VPGATopLevelObjects.IwColor)Colors.Red);

                snapped = true;
            }

            // Test the negative angle now.
            double cos = Math.Cos(-1.0 * ang);
            double sin = Math.Sin(-1.0 * ang);
            rotatedX = cos * stepVector.x - sin * stepVector.y;
            rotatedY = sin * stepVector.x + cos * stepVector.y;
            dirVec = new IwVector3d(rotatedX, rotatedY, 0);
            
            if ((dirVec.Length() > 1e-12)) {
                dirVec.Unitize();
            }
            
            IwGeometryUtilities.LinePointDistance(ppPoint, dirVec, point, out gap);
            if (gap < wtol)
            {
                // The diff here is the one left by the positive pass, so when both passes snap the
                // second projection starts from the first result.
                diff = dirVec * diff.Dot(dirVec);
                point = ppPoint + diff;

                IwAxis2Placement axes = SketchExec.Sketch.m_sketchPlane;
                IwVector3d prevWPoint = axes.TransformPoint(ppPoint);
                IwVector3d pointWPoint = axes.TransformPoint(point);

                // The world point is snapped to the specified axis, 
                Global.ActiveViewport.DrawDottedLine(prevWPoint, pointWPoint, 
                    2, 2, 1, (VPGATopLevelObjects.IwColor)Colors.Red);

                snapped = true;
            }

            return snapped;
        }

        /// <summary>
        /// Snaps the point into alignment with existing vertices along the given axes.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="axes">The current axis placement!</param>
        /// <returns></returns>
        protected bool VertexAlignmentSnap( ref IwVector3d point, IwAxis2Placement axes ) 
        {
            // Aligns the point with other vertices along each axis, keeping for each axis the
            // candidate nearest that axis line.
            bool snappedX, snappedY, snappedZ;
            snappedX = snappedY = snappedZ = false;   

            double factor = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point);
            // This uses InferenceTolerance, not SnappingTolerance, so alignment can reach further
            // or less far than the vertex snap.
            double wtol = SketchObject.InferenceTolerance * factor;

            IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
            base.SketchExec.Sketch.GetVertices(vertices);    

            // Should we check the vertices of tempSketchExec ?
            if (SelfSnappingEnabled)
            {
                IwTArray<IwSketchVertex> tempVertices = new IwTArray<IwSketchVertex>();
                tempSketchExec.Sketch.GetVertices(tempVertices);    
                vertices.Append(tempVertices);
                // The last temporary vertex is the point being placed and would always align with
                // itself.
                vertices.RemoveLast();    // Remove the last vertex of tempGraph (current point)
            }

            IwVector3d xAxis = axes.XAxis;
            IwVector3d yAxis = axes.YAxis;
            IwVector3d zAxis = axes.ZAxis;
            IwAxis2Placement sketchPlacement = SketchExec.Sketch.m_sketchPlane;

            IwVector3d newPoint;

            // Placeholder far-off reference points, so the first vertex in range always counts as
            // nearer than the current reference.
            IwVector3d refPointX = new IwVector3d(1234567, 1234567, 1234567);
            IwVector3d refPointY = new IwVector3d(1234567, 1234567, 1234567);
            IwVector3d refPointZ = new IwVector3d(1234567, 1234567, 1234567);

            foreach (IwSketchVertex vgv in vertices)
            {
                IwVector3d comparePoint = vgv.Point;
                IwVector3d dif = (point - comparePoint);

                Double distX;
                Double distY;
                Double distZ;
                IwGeometryUtilities.LinePointDistance(comparePoint, xAxis, point, out distX);
                IwGeometryUtilities.LinePointDistance(comparePoint, yAxis, point, out distY);
                IwGeometryUtilities.LinePointDistance(comparePoint, zAxis, point, out distZ);

            	if (distX < wtol)
                {
                    Double currDistX;
                    IwGeometryUtilities.LinePointDistance(refPointX, xAxis, point, out currDistX);
                    
                    // A later vertex replaces the current alignment only if it lies closer to its
                    // axis line than the current reference does.
                    if (distX < currDistX)
                    {
                        dif = xAxis * dif.Dot(xAxis);
                        newPoint = comparePoint + dif - point;

                        // The unitized newPoint is not used afterwards.
                        if ((newPoint.Length() > 1e-12))  newPoint.Unitize();
                        point = comparePoint + dif;
                        refPointX = comparePoint;
                    }
                    // The flag is set even when a nearer reference was already kept, so the guide
                    // is always drawn from the best reference.
                    snappedX = true;
                }
                if (distY < wtol)
                {
                    Double currDistY;
                    IwGeometryUtilities.LinePointDistance(refPointY, yAxis, point, out currDistY);

                    if (distY < currDistY)
                    {
                        dif = yAxis * dif.Dot(yAxis);
                        newPoint = comparePoint + dif - point;

                        if ((newPoint.Length() > 1e-12))  newPoint.Unitize();
                        point = comparePoint + dif;
                        refPointY = comparePoint;
                    }
                    snappedY = true;
                }
                if (distZ < wtol)
                {
                    Double currDistZ;
                    IwGeometryUtilities.LinePointDistance(refPointZ, zAxis, point, out currDistZ);
                    if (distZ < currDistZ)
                    {
                        dif = zAxis * dif.Dot(zAxis);
                        newPoint = comparePoint + dif - point;
                        if ((newPoint.Length() > 1e-12))  newPoint.Unitize();
                        point = comparePoint + dif;
                        refPointZ = comparePoint;
                    }
                    snappedZ = true;
                }
            }

            // Despite its name, this is the snapped point in world space, used as the end of each
            // guide line.
            IwVector3d localPoint = sketchPlacement.TransformPoint(point);

            if (snappedX)
            {
                IwVector3d comparePoint = refPointX;
                IwVector3d wPoint = sketchPlacement.TransformPoint(comparePoint);
                Global.ActiveViewport.DrawDottedLine(wPoint, localPoint,
                    5 * factor, 5 * factor, 3 * factor, (VPGATopLevelObjects.IwColor)Colors.Red);
            }

            if (snappedY)
            {
                IwVector3d comparePoint = refPointY;
                IwVector3d wPoint = sketchPlacement.TransformPoint(comparePoint);
                Global.ActiveViewport.DrawDottedLine(wPoint, localPoint,
                    5 * factor, 5 * factor, 3 * factor, (VPGATopLevelObjects.IwColor)Colors.Red);
            }

            if (snappedZ)
            {
                IwVector3d comparePoint = refPointZ;
                IwVector3d wPoint = sketchPlacement.TransformPoint(comparePoint);
                Global.ActiveViewport.DrawDottedLine(wPoint, localPoint,
                    5 * factor, 5 * factor, 3 * factor, (VPGATopLevelObjects.IwColor)Colors.Red);
            }

            return (snappedX || snappedY || snappedZ);
        }

        /// <summary>
        /// Snaps the point passed in to any sketch vertex within the 
        /// snapping tolerance.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        protected bool VertexSnap(ref IwVector3d point, out IwSketchVertex snappedVertex) 
        {
            // Returns the first vertex within tolerance in iteration order, not the nearest one;
            // the sketch's construction point is always skipped.
            snappedVertex = null;

            double factor = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point);
            double wtol = SketchObject.SnappingTolerance * factor;

            IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
            SketchExec.Sketch.GetVertices(vertices);
            
            // Skip the construction point of the sketch.
            IwSketchVertex origin = SketchExec.Sketch.GetConstructionPoint();

            foreach (IwSketchVertex vgv in vertices)
            {
                // The inclusive comparison lets a point exactly at tolerance still snap.
                if (vgv!=origin && point.DistanceBetween(vgv.Point) <= wtol)
                {
                    point = vgv.Point;
                    snappedVertex = vgv;

                    return true;
                }
            }

            // Do we need to check the tempGraph for self-snapping?
            if (SelfSnappingEnabled)
            {
                // Temporary vertices are appended to the same array, so main-sketch vertices are
                // tested again in the second loop.
                tempSketchExec.Sketch.GetVertices(vertices);

                if (vertices.Size > 0)
                {
                    //select all but the last vertex (current point)
                    vertices.RemoveLast();

                    foreach (IwSketchVertex vgv in vertices)
                    {
                        if (vgv != origin && point.DistanceBetween(vgv.Point) <= wtol)
                        {
                            point = vgv.Point;
                            snappedVertex = vgv;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Order matters: FinishCommand needs SketchObject and the points, and the base mode ends
        /// before this mode's command and executive are released.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            FinishCommand();
            base.EndMode(cancelCommand);
            // Gives the property grid back to the sketch being edited, or to null when the editing
            // object is not a sketch.
            VPGASubObjectCommands.GlobalFramework.UICallback.SetPropertyGridObject(VPGASubObjectCommands.GlobalFramework.UICallback.GetEditingObject() as VPGASketchObject);

            if (CurrentCommand != null)
            {
                CurrentCommand.Dispose();
                CurrentCommand = null;
            }

            // This mode can be ended only once, because tempSketchExec is null after this.
            tempSketchExec.Dispose();
            tempSketchExec = null;
        }

        /// <summary>
        ///  This variable, if set to false, will turn off vertex snapping to vertices AS THEY ARE CREATED.
        /// </summary>
        protected bool SelfSnappingEnabled = true;
    }
}
