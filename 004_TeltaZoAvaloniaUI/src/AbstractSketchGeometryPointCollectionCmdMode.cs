/*
 * Implements an interactive sketch tool that collects screen picks into a list of selected points,
 * snaps each point, and turns the points into sketch commands. While the cursor moves, MouseMove
 * picks and snaps the cursor point, keeps it as the last entry of the list, and re-sends a
 * temporary command on a separate preview sketch executive. Render draws that preview. A mouse-up
 * either adds a rubber-band point or, once numPointsNeeded points exist, sends a permanent command
 * built by the derived type's CreateNewCommand. BeginMode must run first to create the preview
 * executive. EndMode disposes it and clears the current, permanent and inactive temporary command
 * slots.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Key = Avalonia.Input.Key;
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.SolidsSharp.Brep;
using Avalonia.Logging;
using System.ComponentModel;
using Teltazo.OpenGL;


namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Generic base for point-collecting sketch modes. A derived type sets numPointsNeeded and
    /// overrides CreateNewCommand to build its CMDTYPE command from the collected points.
    /// </summary>
    public abstract class AbstractSketchGeometryPointCollectionCmdMode<CMDTYPE> : AbstractSubObjectPointCollectionCmdMode where CMDTYPE : AbstractSubObjectCommand
    {
        /// <summary>
        /// Number of selected points at which SendPermanentCommandIfNecessary sends a permanent
        /// command, for example 2 for a tool that needs a start and an end point.
        /// </summary>
        protected int numPointsNeeded;

        /// <summary>
        /// When true, OnCommandPropChange returns at once, so property edits do not update,
        /// invalidate or repaint while it is set.
        /// </summary>
        public bool PropertyChangeNotificationTurnedOff;
        /// <summary>
        /// Backing field for CurrentCommand; the setter keeps it equal to the base class's
        /// CurrentCommand.
        /// </summary>
        private CMDTYPE m_currentCommand = default;
        /// <summary>
        /// Preview sketch executive created in BeginMode from a fresh sketch on the same plane,
        /// used for temporary commands and snapping, and disposed in EndMode.
        /// </summary>
        SketchExecutive tempSketchExec = null;

        /// <summary>
        /// Brep object whose sub-object hover highlight was set during the last MouseMove; the next
        /// MouseMove clears that highlight and resets this to null.
        /// </summary>
        public VPGABrepObject HoveredBrepObject;

        /// <summary>
        /// When false, vertex snapping in MouseMove passes null instead of the preview executive,
        /// so the geometry being drawn is not offered as a snap target.
        /// </summary>
        protected bool SelfSnappingEnabled = true;

        public bool CreateDimension { get; set; }

        //The 2 properties below keep track of the current command and the last command.
        //Since the system sends the current commands, which is temporary until you press the negative numbers
        //we need to keep track of the last command so that we can reference the final geometry and add dimensions to it.
        //We also need them to support two level redo and undo operations in those commands, 
        //that's the reason why they are protected, so that their redo/undo are visible from outside.
        protected CMDTYPE ActivePermanentCommand { get; set; }
        /// <summary>
        /// Holds the command that was current just before SendPermanentCommandIfNecessary made a
        /// permanent command current. MakeTemporaryCommandActive puts it back.
        /// </summary>
        protected CMDTYPE InactiveTemporaryCommand { get; set; } 
        

        /// <summary>
        /// Returns to drawing mode after a permanent command: the stashed temporary command becomes
        /// current again and both stash slots are cleared. If nothing was stashed, the current
        /// command is left as it is.
        /// </summary>
        public void MakeTemporaryCommandActive()
        {
            if (InactiveTemporaryCommand != null)
            {
                CurrentCommand = InactiveTemporaryCommand;
                InactiveTemporaryCommand = null;
            }
            ActivePermanentCommand = default;
        }


        public virtual CMDTYPE CurrentCommand
        {
            get
            {
                return m_currentCommand;
            }
            set
            {
                //Ensure that the local Command and base's CurrentCommand are the same
                base.CurrentCommand = value;
                // Both copies are assigned first, so a null command clears them without touching
                // the property grid or event subscriptions.
                m_currentCommand = value;
                if (m_currentCommand != null)
                {
                    //UI to set next command.    
                    GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);
                    // Each assignment of a non-null command adds this handler, so edits in the
                    // property grid flow back through OnCommandPropChange.
                    m_currentCommand.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnCommandPropChange); 
                }
            }
        }

        /// <summary>
        /// Essentially refreshing selected points based off of new parameters from the tool box
        /// </summary>
        /// <param name="info"></param>
        public void UpdateSelectedPointFromInfoPoint(int index, IwSketchVertexCreationInfo info)
        {
            // The info point is in sketch-plane coordinates and is mapped to world space before it
            // is compared with the stored selected point. An index beyond the list is ignored.
            IwAxis2Placement plane = SketchExec.Sketch.SketchPlane;
            IwVector3d updatedPoint = plane.TransformPoint(info.Point);
            if (index < m_selectedPoints.Size)
            {
                // Relative tolerance: for a point whose MaxDimension is 100 the threshold is
                // 1E-10, so changes below that count as the same point and keep their snapped
                // sub-object.
                if (m_selectedPoints[index].ClosestPointOnObject.DistanceBetween(updatedPoint) > (1E-12 * (double)(1.0 * updatedPoint.MaxDimension)))
                {
                    m_selectedPoints[index].ClosestPointOnObject = updatedPoint;
                    // A moved point no longer lies on the geometry it was snapped to, so its
                    // sub-object reference is dropped.
                    m_selectedPoints[index].SubObjectHit = null;
                }
            }
        }

        /// <summary>
        /// Creates and Infos based off of previous coordinates of vertex
        /// </summary>
        /// <param name="stripSubObjectIDS"></param>
        /// <returns></returns>
        public IwTArray<IwSketchVertexCreationInfo> CreateInfoPointsFromSelectedPoints(bool stripSubObjectIDS)
        {
            SketchExec.Sketch.SketchPlane.Invert();
            IwAxis2Placement plane = SketchExec.Sketch.SketchPlane;
            // One creation info is built per selected point, in list order, so index i of the
            // result matches index i of m_selectedPoints.
            IwTArray<IwSketchVertexCreationInfo> infoPoints = new IwTArray<IwSketchVertexCreationInfo>();
            foreach (IwSelectedPoint selPoint in m_selectedPoints)
            {
                IwSketchVertexCreationInfo vertexInfo = CreateVertexInfoFromSelectedPoint(selPoint);

                // With stripping, the topology type set by CreateVertexInfoFromSelectedPoint is
                // kept but the link to a specific sub-object is removed.
                if (stripSubObjectIDS)
                {
                    vertexInfo.SubObjectGuid = Guid.Empty;
                }

                // using invert so that we don't loose the z values
                vertexInfo.Point = (IwVector3d)plane.InvertPoint2d(selPoint.ClosestPointOnObject);
                infoPoints.Add(vertexInfo);
            }
            return infoPoints;
        }

        /// <summary>
        /// Preview executive used by MouseMove, the snapping helpers, Render and the undo steps; it
        /// is null before BeginMode and after EndMode.
        /// </summary>
        protected SketchExecutive TempSketchExec
        {
            get
            {
                return tempSketchExec;
            }
            set
            {
                tempSketchExec = value;
            }
        }

        /// <summary>
        /// The base version asserts and returns null. Every derived type that can reach
        /// numPointsNeeded points must override it, because SendPermanentCommandIfNecessary calls
        /// Send on the result.
        /// </summary>
        public virtual CMDTYPE CreateNewCommand()
        {
            IwAssert.Fails();
            return null;
        }



        /// <summary>
        /// Runs on each accepted mouse-up. With numPointsNeeded 2: the first click finds one point
        /// and appends a rubber-band copy. The second click finds two points and sends the
        /// permanent command. In every branch the mouse is marked as released.
        /// </summary>
        public virtual void SendPermanentCommandIfNecessary()
        {
            // Send the command
            if (m_selectedPoints.Size == numPointsNeeded)
            {
                CMDTYPE cmd = CreateNewCommand();
                cmd.Send();

                // The temporary command is stashed rather than discarded, so
                // MakeTemporaryCommandActive can resume drawing and outside callers can undo or
                // redo either level.
                InactiveTemporaryCommand = CurrentCommand;
                ActivePermanentCommand = cmd;

                CurrentCommand = cmd;
                SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None );
                // Only the first point is kept, so the next MouseMove replaces it with the cursor
                // point and a new shape can start.
                m_selectedPoints.SetSize(1);

                // Removes the preview produced by the temporary command, now that the permanent
                // command carries the geometry.
                TempSketchExec.Undo( Teltazo.SubCommands.CommandStack.StackChangeType.Update);
                Global.RepaintAllViews();
                MouseIsDown = false;
            }
            // Only continue if more than 1 point
            else if (m_selectedPoints.Size > 0)
            {
                // The new last point starts as a copy of the first point and follows the cursor
                // from the next MouseMove onward, giving the rubber-band effect.
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
                Global.RepaintAllViews();
                MouseIsDown = false;
            }
            // Repaint the views and then leave -- no command happens  
            else  // 0 points are there
            {
                Global.RepaintAllViews();
                MouseIsDown = false;
            }
        }

        /// <summary>
        /// On the first call the preview executive has nothing on its stack, so the current command
        /// is simply sent. Later calls undo and redo the top preview command so it re-runs with the
        /// current parameters instead of stacking a new one per mouse move.
        /// </summary>
        public virtual void SendTemporaryCommand()
        {
            if (!TempSketchExec.CommandStack.HasCommandsToUndo())
            {
                CurrentCommand.Send();                
                return;
            }
                // Update and MoveBack are the stack change types this pair uses to replace the
                // preview command in place.
                TempSketchExec.Undo(CommandStack.StackChangeType.Update);
                TempSketchExec.Redo(CommandStack.StackChangeType.MoveBack);
                if (SketchExec.CurrentSelection != null)
                {
                    // The preview gets a copy of the main sketch's selection, so commands that
                    // read the selection see the same input without sharing the object.
                    TempSketchExec.CurrentSelection = SketchExec.CurrentSelection.Copy();
                }

                // Curves are rebuilt and the mesh change is signalled so Render draws the updated
                // preview.
                TempSketchExec.Sketch.UpdateCurves();
                TempSketchExec.OnMeshModified(GeomOperationTypes.Geometry);


        }

        public override bool HasCommandFocusLocked() { return true; }

        /// <summary>
        /// Handler attached in the CurrentCommand setter. Each property change lets the command
        /// correct invalid values, then marks the sketch geometry dirty and repaints.
        /// </summary>
        public virtual void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff) return;


            if (CurrentCommand == null)
                return;
            CurrentCommand.UpdateCommandIfInvalid();
            SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Compares the first two selected points in screen pixels using the sum of the x and y
        /// distances. For (100,100) and (102,102) the sum is 4, below 5, so they are too close. At
        /// least two points must be in the list.
        /// </summary>
        public bool FirstTwoPointsAreTooClose()
        {
            int deltaX, deltaY;
            deltaX = Math.Abs(m_selectedPoints[0].ScreenX - m_selectedPoints[1].ScreenX);
            deltaY = Math.Abs(m_selectedPoints[0].ScreenY - m_selectedPoints[1].ScreenY);
            if (deltaX + deltaY < 5)
                return true;
            else
                return false;
        }

        #region Overriden Functions
        /// <summary>
        /// Every point-collection update from the base class goes to the temporary preview command,
        /// and the result is always Success.
        /// </summary>
        public override IwStatus SendPointCollectionCommand()
        {
            SendTemporaryCommand();
            return IwStatus.Success;
        }

        public override bool IsStickyCommand() { return true; }
        #endregion

        /// <summary>
        /// Turns our selected point into a vertex creation iNFO
        /// </summary>
        /// <param name="selPoint"></param>
        /// <returns></returns>
        public IwSketchVertexCreationInfo CreateVertexInfoFromSelectedPoint(IwSelectedPoint selPoint)
        {
            // Hits are checked in a fixed priority order and the first live, non-disposed match
            // wins: a brep edge, a sketch edge on another sketch object, a sketch vertex, a sketch
            // edge on this sketch, a sketch face, then a primitive.
            IwEdge edgeSubObjectHit = selPoint.SubObjectHit as IwEdge;
            if (edgeSubObjectHit is not null && !edgeSubObjectHit.IsDisposed)
            {
                return new IwSketchVertexCreationInfo((selPoint.ObjectHit as VPGABrepObject).UniqueGUID, selPoint.ClosestPointOnObject, edgeSubObjectHit.UniqueId, TopologyType.Edge);
            }

            // A sketch edge on a different sketch object is referenced through that object's GUID
            // plus the edge id. One on this sketch is handled further down by the edge's own GUID.
            IwSketchEdge sketchEdgeSubObjectHit = selPoint.SubObjectHit as IwSketchEdge;
            if (sketchEdgeSubObjectHit is not null && !sketchEdgeSubObjectHit.IsDisposed &&
                    selPoint.ObjectHit != SketchObject)
            {
                return new IwSketchVertexCreationInfo((selPoint.ObjectHit as VPGASketchObject).UniqueGUID, selPoint.ClosestPointOnObject, sketchEdgeSubObjectHit.UniqueId, TopologyType.Edge);
            }

            IwSketchVertex vertexSubObjectHit = selPoint.SubObjectHit as IwSketchVertex;
            if (vertexSubObjectHit is not null && !vertexSubObjectHit.IsDisposed)
            {
                return new IwSketchVertexCreationInfo(selPoint.ClosestPointOnObject, vertexSubObjectHit.UniqueGUID,
                     TopologyType.Vertex);
            }

            if (sketchEdgeSubObjectHit is not null && !sketchEdgeSubObjectHit.IsDisposed)
            {
                return new IwSketchVertexCreationInfo(selPoint.ClosestPointOnObject, sketchEdgeSubObjectHit.UniqueGUID,
                     TopologyType.Edge);
            }

            IwSketchFace sketchFaceSubObjectHit = selPoint.SubObjectHit as IwSketchFace;
            if (sketchFaceSubObjectHit is not null && !sketchFaceSubObjectHit.IsDisposed)
            {
                return new IwSketchVertexCreationInfo(selPoint.ClosestPointOnObject, sketchFaceSubObjectHit.UniqueGUID,
                     TopologyType.Face);
            }

            IwSketchPrimitive sketchPrimitiveSubObjectHit = selPoint.SubObjectHit as IwSketchPrimitive;
            if (sketchPrimitiveSubObjectHit is not null && !sketchPrimitiveSubObjectHit.IsDisposed )
            {
                return new IwSketchVertexCreationInfo(selPoint.ClosestPointOnObject, sketchPrimitiveSubObjectHit.UniqueGUID,
                     TopologyType.Primitive);
            }

            // Without a usable sub-object hit, only the position is kept, with an empty GUID and
            // Unknown topology.
            return new IwSketchVertexCreationInfo(selPoint.ClosestPointOnObject, Guid.Empty, TopologyType.Unknown);
        }

        /// <summary>
        ///     Draws keyboard input next to the cursor
        /// </summary>
        /// <param name="originalValue">Original value as string</param>
        /// <param name="valueName">Name of value</param>
        public void DrawKeyboardNearCursor(string originalValue, string valueName)
        {
            // Text is placed relative to the last selected point, which is the cursor point while
            // drawing, so the list must not be empty.
            IwSelectedPoint selPoint = SelectedPoints.LastElement;
            int fontSize = 12;
            IwColor color = Global.PlatformSettings.TextColor;
            // While digits are being typed, the text is enlarged to 18 points and drawn in opaque
            // black instead of the platform text color.
            if (KeyboardInput != null && KeyboardInput.Length > 0)
            {
                fontSize = 18;
                color.A = 255;
                color.R = 0;
                color.G = 0;
                color.B = 0;
            }
            // The first line shows the current value and unit. Its offset is 30 + 12 + fontSize
            // pixels above the cursor, which is 54 for normal text and 60 while typing, so it
            // stays above the second line.
            Viewport.DrawStringOnScreen($"{originalValue} {KeyboardUnitDisplay}", selPoint.ScreenX + 20, selPoint.ScreenY - (30 + 12 + fontSize), color, fontSize);
            string text = KeyboardInput + " " + KeyboardUnitDisplay;
            // With no typed input, only the value name and a space are shown on the second line,
            // 35 pixels above the cursor.
            if (KeyboardInput == null || KeyboardInput.Length < 1)
                text = " ";
            Viewport.DrawStringOnScreen($"{valueName}{text}", selPoint.ScreenX + 20, selPoint.ScreenY - (24 + 11), color, fontSize, ViewportFontStyle.Regular);
        }

        #region Render Functions

        /// <summary>
        /// Draws the preview in three layers: tessellated preview curves and primitive graphics in
        /// black, selected points as red dots, and optionally a red polyline through the points.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (TempSketchExec != null && TempSketchExec.Sketch != null)
            {
                TempSketchExec.Sketch.UpdateCurves();
                IwTArray<IwCurve> curves = TempSketchExec.Sketch.GetCurves();
                IwAxis2Placement plane = SketchExec.Sketch.SketchPlane;

                IwTArray<double> uValues = new IwTArray<double>();
                IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
                foreach (IwCurve curve in curves)
                {
                    // Each curve is tessellated in sketch-plane coordinates and each sample is
                    // mapped into world space before it is added as temporary geometry.
                    curve.Tessellate(curve.NaturalInterval, 0, 5.0, 10, uValues, points);
                    for (int i = 0; i < points.Size; i++)
                        points[i] = plane.TransformPoint(points[i]);
                    Viewport.AddTemporaryGeometry(points, 2.0, System.Drawing.Color.Black, false);
                }

                IwTArray<IwSketchPrimitive> primitives = TempSketchExec.Sketch.GetPrimitives();
                foreach (IwSketchPrimitive primitive in primitives)
                {

                    foreach (IwCurve crv in primitive.GraphicCurves)
                    {
                        crv.Tessellate(crv.NaturalInterval, 0, 5.0, 10, uValues, points);
                        for (int i = 0; i < points.Size; i++)
                            points[i] = plane.TransformPoint(points[i]);
                        Viewport.AddTemporaryGeometry(points, 2.0, System.Drawing.Color.Black, false);
                    }
                }
            }

            // Every selected point is drawn, including the trailing cursor point.
            if (SelectedPoints.Size > 0)
            {
                for( int i = 0; i < SelectedPoints.Size; ++i )
                    Viewport.AddTemproaryPoint( SelectedPoints[i].ClosestPointOnObject, Global.PlatformSettings.SketchVertexSizePixels ,System.Drawing.Color.Red, true );
            }

            // A polyline needs at least two points, so a single point draws only its dot.
            if (SelectedPoints.Size > 1 && DrawLinesBetweenPoints)
            {
                IwTArray<IwVector3d> selectedPointPositions = new IwTArray<IwVector3d>();
                for (int i = 0; i < SelectedPoints.Size; ++i)
                {
                    selectedPointPositions.Add(SelectedPoints[i].ClosestPointOnObject);
                }
                Viewport.AddTemporaryGeometry(selectedPointPositions, Global.PlatformSettings.SketchEdgeThicknessPixels + 1, System.Drawing.Color.Red, false);
            }
        }

        #endregion

        #region Mouse Functions



        /// <summary>
        /// FinishCommand()
        /// Standard cleanup method to keep UI consistent at the end of a command.
        /// Selectable objects need to be displayed and sketch edge color needs to be changed.
        /// </summary>

        public void FinishCommand( bool cancelCommand )
        {
            // set the colors back to normal and clear the selections
            SelectedPoints.ReSet();
            // Selections are reset and edges shown again before the mode is popped, so the next
            // mode starts with normal sketch display.
            PreviousSelectedPoints.ReSet();

            SketchObject.HideEdges = false;
            SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None );
            SelectedPoints.ReSet();
            PreviousSelectedPoints.ReSet();
            // When a sub-object selection mode is already current, no pop happens, so that mode
            // stays on the stack.
            if (CmdModeManager.CurrentCommandMode is not VPGASubObjectSelectionCmdMode)
            {
                CmdModeManager.PopCommandMode( cancelCommand);
            }
            Global.RepaintAllViews();
        }

        public override void MouseDoubleClick(object sender, IwMouseData mData)
        {
            base.MouseDoubleClick(sender, mData);

            // A double click ends the mode as completed, not cancelled, after the base class has
            // handled the click.
            CmdModeManager.PopCommandMode(false);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Have Backspace key deletes the last point
        /// </summary>
        /// <param name="e"></param>
        public override void KeyDown(object sender, KeyEventArgs e)
        {
            // Backspace only removes points when no numeric input is being typed and at least one
            // point exists. Otherwise the key goes to the base class, for example to edit the
            // typed value.
            if (e != null && e.Key == Key.Back && KeyboardInput == null && SelectedPoints.Size >= 1)
            {
                // Remove the Last Vertex point and make it undone
                // since we are still making the last point don't make it undone
                if (SelectedPoints.Size > 1)
                {
                    // The last entry is the live cursor point, so the point before it is removed:
                    // [A, B, cursor] becomes [A, cursor].
                    SelectedPoints.RemoveAt(SelectedPoints.Size - 2);
                }
                else
                {
                    SelectedPoints.RemoveAt(0);
                }

                
                // The preview command is undone and then re-sent so the preview matches the
                // shortened point list.
                TempSketchExec.Undo(CommandStack.StackChangeType.Update);
                TempSketchExec.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None);

                SendPointCollectionCommand();
                SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None);
                Global.RepaintAllViews();
            }
            else
                base.KeyDown(sender, e);
        }


        public override void MouseDown(object sender, IwMouseData mData)
        {
            // Parallel, perpendicular and axis flags are cleared on every press so state from the
            // previous segment does not carry over.
            ParallelAndPerpendicular = false;
            AxisSnapped = false;

            // When a control key combination is handled, the press is consumed and the mouse is
            // not marked as down.
            if (ProcessControlKeys(true))
            {
                return;
            }

            MouseIsDown = true;

            // Display the point
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Handles sending real command and repainting the screen after the command has been sent.
        /// </summary>
        /// <param name="mData"></param>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            // Only the left button collects points; right and middle releases leave all state
            // unchanged.
            if (mData.RightButton || mData.MiddleButton)
                return;

            // Ending a move operation clears the shared move state and re-picks the point at the
            // release position, so the moved point is snapped like a normal pick.
            if (s_InMoveMode)
            {
                s_InMoveMode = false;
                s_TempMovePoint = null;
                s_TransformCommand = null;
                //set current selection of sketch exec without undo/redo:
                ((SketchExecutive)(SketchObject.AbsExecutive)).CurrentSelection = null;
                IwMouseData mouseData = mData;
                IwProjectionPlaneType selectionProjectionPlaneType = IwProjectionPlaneType.ConstructionPlane;
                // Pick a vertex to map into the sketch plane

                if (CurrentCommand is AbstractSnappingCmd new_cmd && new_cmd.SketchInViewPlane)
                {
                    selectionProjectionPlaneType = IwProjectionPlaneType.ViewportPlane;
                }
                IwSelectionType selectionType = IwSelectionType.ExistingObjects;
                // Reference geometry on the sketch switches picking from existing objects to that
                // reference geometry.
                Global.ClearSelectionHits();
                if( SketchObject.ReferenceGeometry != null )
                    selectionType = IwSelectionType.ReferenceGeometry;
                Selection vertexSelection = new Selection(mouseData.X, mouseData.Y, selectionProjectionPlaneType, selectionType, Global.ActiveViewport);
                vertexSelection.SubObjPickingFilter = GetSubObjectFilter();
                IwSnappingParameters snappingParameters = new IwSnappingParameters(IwSnappingConstraintType.AdjacentToPreviousPoint);
                // The released point is marked so later code can tell it came from an actual
                // mouse-up.
                var sketchVertex = PickAndSnap(vertexSelection, snappingParameters, SelectedPoints);
                sketchVertex.MouseUpOnPoint = true;
                // An empty list gets its first point. A partial list grows only while below
                // numPointsNeeded and not on the first point; in both cases the final line writes
                // the picked point into the last slot.
                if (SelectedPoints.Size == 0)
                {
                    SelectedPoints.Add(sketchVertex);
                }
                // otherwise continue the rubber band selection
                else if (SelectedPoints.Size > 0 && SelectedPoints.Size < numPointsNeeded && !FirstPoint )
                {
                    SelectedPoints.Add(sketchVertex);
                }

                SelectedPoints[SelectedPoints.Size - 1] = sketchVertex;
                
            }
            
            // Send/Update the command
            SendPermanentCommandIfNecessary();
            

            // Hover highlights on this sketch are cleared after every release, whether or not a
            // command was sent.
            SketchObject.ClearSubObjectsUnderCursor(true, true);
            MouseIsDown = false;
        }


        /// <summary>
        /// Run the defined command with some extra clean up operations
        /// </summary>
        /// <param name="closingCurve"></param>
        public virtual void SendPermanentCommand(bool closingCurve)
        {

        }

        /// <summary>
        /// Get the subobject filter from the current sketch
        /// </summary>
        /// <returns>Bit mask of filter combinations</returns>
        public IwSubObjectFilterType GetSubObjectFilter()
        {
            // Builds a bit mask from the sketch's vertex, edge and face snapping switches, for
            // example Vertex | Edge when face snapping is off. Without a sketch object the filter
            // stays None.
            IwSubObjectFilterType subObjectFilter = IwSubObjectFilterType.None;
            if (SketchObject != null)
            {
                if (SketchObject.VertexSnapping)
                {
                    subObjectFilter |= IwSubObjectFilterType.Vertex;
                }
                if (SketchObject.EdgeSnapping)
                {
                    subObjectFilter |= IwSubObjectFilterType.Edge;
                }
                if (SketchObject.FaceSnapping)
                {
                    subObjectFilter |= IwSubObjectFilterType.Face;
                }
            }

            return subObjectFilter;
        }

        public IwSelectedPoint PickSketchPlanePoint(int screenX, int screenY, IwSubObjectFilterType subObjectFilter, IwSelectionType selType, Viewport viewport)
        {
            // Picks against the construction plane at the given screen position, limited to the
            // given sub-object types.
            Selection vertexSelection = new Selection(screenX, screenY, IwProjectionPlaneType.ConstructionPlane, selType, viewport);
            vertexSelection.SubObjPickingFilter = subObjectFilter;
            return vertexSelection.PickPoint();
        }

        public IwSelectedPoint PickAndSnap(Selection selection, IwSnappingParameters snappingParameters, IwTArray<IwSelectedPoint> optPreviouslySelectedPoints)
        {
            // Picks at the selection's screen position with all sub-object types enabled,
            // regardless of the filter set on the selection.
            IwSubObjectFilterType subObjectFilter = IwSubObjectFilterType.AllSubObjectTypes;

            IwSelectedPoint pickedPoint = PickSketchPlanePoint(selection.ScreenX, selection.ScreenY, subObjectFilter, IwSelectionType.ExistingObjects, selection.InViewport);
            if (SketchObject.ProjectedSnapping)
            {
                // With projected snapping on, a pick that hit nothing, a construction plane or a
                // sketch face is retried once at the same position. The retry is returned only if
                // it hit an object; otherwise the first pick is used.
                if (pickedPoint.ObjectHit == null ||
                    pickedPoint.ObjectHit is VPGAConstructionPlane ||
                    pickedPoint.SubObjectHit is IwSketchFace)
                {
                    IwSelectedPoint pickedPoint2 = PickSketchPlanePoint(selection.ScreenX, selection.ScreenY, subObjectFilter, IwSelectionType.ExistingObjects, selection.InViewport);
                    if (pickedPoint2 != null && pickedPoint2.ObjectHit != null)
                    {
                        return pickedPoint2;
                    }
                }
            }




            return pickedPoint;

        }

        /// <summary>
        /// Handle mouse movement event
        /// </summary>
        /// <param name="sender">Object that sent signal</param>
        /// <param name="mData">Information about mouse position and button state</param>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            // Repaints are suppressed for the whole handler and re-enabled in the finally block,
            // so the many invalidations below end in one repaint, even on the early returns.
            GlobalCore.RepaintAllViewsDisabled = true;

            try
            {
                // Overlays and hover highlights from the previous move are cleared first, so only
                // the current hit is highlighted.
                Global.ActiveViewport.ClearPermanentOverlay();
                SketchObject.ClearSubObjectsUnderCursor(false, true);
                if (HoveredBrepObject is not null)
                {
                    HoveredBrepObject.ClearSubObjectsUnderCursor(false, true);
                    HoveredBrepObject.Invalidate(ValidationTypes.GraphicAttributes);
                    HoveredBrepObject = null;
                }


                // Perform picking and onMouseMove  everytime so that the widgets can adjust
                PickingExecutive.Instance.PerformPickingAt(mData.X, mData.Y);
                // The sketch's construction plane becomes the active plane before picking, so the
                // plane-based selections below use it.
                VPGAConstructionPlane constructionPlane = SketchObject.ConstructionPlaneOfSketch;

                Global.OpenContext.ActiveConstructionPlane = constructionPlane;

                //
                // Prepare the selection object
                //

                // This mode does not allow projection into cp space
                IwProjectionPlaneType selectionProjectionPlaneType = IwProjectionPlaneType.ConstructionPlane;

                // In move mode only process the move
                if (s_InMoveMode)
                {
                    // During a move operation only the move is processed; the return still runs
                    // the finally block.
                    ProcessMouseMoveInMoveMode(mData);
                    return;
                }

                IwSelectionType selectionType = IwSelectionType.ExistingObjects;
                // Stale selection hits are cleared, and reference geometry, when present, becomes
                // the pick target.
                Global.ClearSelectionHits();
                if (SketchObject.ReferenceGeometry != null)
                    selectionType = IwSelectionType.ReferenceGeometry;
                Selection selection = new Selection(mData.X, mData.Y, selectionProjectionPlaneType, selectionType, Global.ActiveViewport);// selection with the view filter
                selection.SubObjPickingFilter = GetSubObjectFilter();

                IwSnappingParameters snappingParameters = new IwSnappingParameters(IwSnappingConstraintType.AdjacentToPreviousPoint);
                // Pick the projected onto the view and snap to an object,  only to the preset position.
                IwSelectedPoint pickedPoint = PickAndSnap(selection, snappingParameters, SelectedPoints);

                IwSketchVertex hitVertex = null;
                VPGASketchObject hitVertexSketch = null;
                // The raw hit is sorted into sketch vertex, sketch edge, brep edge or brep vertex.
                // These locals drive the fallback snapping when the sketch snapping routines find
                // nothing.
                if (pickedPoint.SubObjectHit is IwSketchVertex)
                {
                    hitVertex = pickedPoint.SubObjectHit as IwSketchVertex;
                    hitVertexSketch = pickedPoint.ObjectHit as VPGASketchObject;
                }

                IwSketchEdge hitSketchEdge = null;
                if (pickedPoint.SubObjectHit is IwSketchEdge)
                {
                    hitSketchEdge = pickedPoint.SubObjectHit as IwSketchEdge;
                    hitVertexSketch = pickedPoint.ObjectHit as VPGASketchObject;

                }

                IwEdge hitBrepEdge = null;
                VPGABrepObject hitBrep = null;
                if (pickedPoint.SubObjectHit is IwEdge)
                {
                    hitBrepEdge = pickedPoint.SubObjectHit as IwEdge;
                    hitBrep = pickedPoint.ObjectHit as VPGABrepObject;
                }

                IwVertex hitBrepVertex = null;
                if (pickedPoint.SubObjectHit is IwVertex)
                {
                    hitBrepVertex = pickedPoint.SubObjectHit as IwVertex;
                    hitBrep = pickedPoint.ObjectHit as VPGABrepObject;
                }

                // The cursor pick always occupies the last slot: it is added to an empty list and
                // replaces the last entry otherwise, which makes the rubber-band point follow the
                // mouse.
                if (SelectedPoints.Size == 0)
                {
                    SelectedPoints.Add(pickedPoint);
                }
                else
                {
                    SelectedPoints[SelectedPoints.Size - 1] = pickedPoint;
                }

                // A left drag with Alt or Ctrl held is treated as a new press and cuts the list
                // back to one point, skipping snapping for this move.
                if (mData.LeftButton)
                {
                    if (NativeMethods.IsKeyDown(WindowsKey.AltKey) || NativeMethods.IsKeyDown(WindowsKey.ControlKey))
                    {
                        MouseDown(sender, mData);
                        SelectedPoints.SetSize(1);
                        return;
                    }
                }

                // Working copy of the position that the snapping stages below may change step by
                // step.
                IwVector3d updatedPoint = pickedPoint.ClosestPointOnObject;

                // Perform snapping
                if (SketchObject != null)
                {
                    bool snapAvailable = false;

                    // Vertex snapping is skipped while the cursor is over a sketch edge, so edge
                    // handling can take over.
                    if (SketchObject.VertexSnapping && hitSketchEdge is null)
                    {
                        IwSketchVertex outSnapSketchVertex = null;
                        // A direct vertex hit or enabled self snapping offers the preview
                        // executive's vertices; with self snapping off, no preview executive is
                        // passed.
                        if (hitVertex != null)
                        {
                            //temporarily the same as next command:
                            snapAvailable = SketchObject.OnVertexSnapping(ref updatedPoint, null, TempSketchExec, out outSnapSketchVertex);
                        }
                        // without this check self snapping will not happen, while here it is not wanted, if we want self snapping during BarMesh on a per sketch base, we need to be able to determine it via UI Setting.
                        else if (!SelfSnappingEnabled)
                        {
                            snapAvailable = SketchObject.OnVertexSnapping(ref updatedPoint, null, null, out outSnapSketchVertex);
                        }
                        else
                        {
                            snapAvailable = SketchObject.OnVertexSnapping(ref updatedPoint, null, TempSketchExec, out outSnapSketchVertex);
                        }
                        if (snapAvailable)
                        {
                            pickedPoint.ObjectHit = SketchObject;
                            pickedPoint.SubObjectHit = outSnapSketchVertex;
                        }
                        // If no snap was found but the pick itself landed on a sketch vertex, that
                        // vertex's stored point is used as the snapped position.
                        if (snapAvailable == false && pickedPoint.SubObjectHit != null && pickedPoint.SubObjectHit is IwSketchVertex)
                        {
                            snapAvailable = true;
                            updatedPoint = (pickedPoint.SubObjectHit as IwSketchVertex).Point;
                        }
                    }

                    bool EdgeSnapAvailable = false;

                    // Edge snapping is tried only after vertex snapping failed, and only edges on
                    // this sketch are passed as the hit edge.
                    if (SketchObject.EdgeSnapping && !snapAvailable)
                    {
                        IwSketchEdge sketchEdge = null;
                        if (pickedPoint.ObjectHit == SketchObject)
                        {
                            sketchEdge = hitSketchEdge;
                        }
                        IwSketchEdge outSketchEdge = null;
                        EdgeSnapAvailable = SketchObject.OnEdgeSnapping(ref updatedPoint, sketchEdge, out outSketchEdge);

                        if (EdgeSnapAvailable)
                        {
                            pickedPoint.ObjectHit = SketchObject;
                            pickedPoint.SubObjectHit = outSketchEdge;
                        }
                    }

                    IwCurve projectedSketchEdge = null;

                    // Fallback when the sketch's own snapping found nothing: direct hits on
                    // vertices and edges of this or other objects are projected onto the sketch
                    // plane.
                    if (!snapAvailable && !EdgeSnapAvailable)
                    {
                        // A sketch vertex hit maps the vertex from its own sketch's plane into
                        // world space, projects it onto this sketch plane and highlights it.
                        if (hitVertex != null)
                        {
                            snapAvailable = true;
                            if (hitVertexSketch != null)
                            {
                                pickedPoint.ClosestPointOnObject =
                                    hitVertexSketch.Sketch.SketchPlane.TransformPoint(hitVertex.Point);
                                updatedPoint = SketchObject.ProjectPointToSketchPlane(pickedPoint.ClosestPointOnObject);
                                hitVertexSketch.SetSubObjectUnderCursor(hitVertex,
                                    null,
                                    TopologyType.Vertex);
                                hitVertexSketch.Invalidate(ValidationTypes.GraphicAttributes);
                            }

                        }

                        // A brep vertex hit is mapped through the brep's placement, projected onto
                        // the sketch plane and highlighted. The brep is remembered so the next
                        // move can clear the highlight.
                        if (hitBrepVertex != null)
                        {
                            snapAvailable = true;
                            pickedPoint.ClosestPointOnObject =
                                hitBrep.NodePlacement.TransformPoint(hitBrepVertex.Point);
                            VPGABrepObject hitVertexBrep = pickedPoint.ObjectHit as VPGABrepObject;
                            if (hitVertexBrep != null)
                            {
                                updatedPoint = SketchObject.ProjectPointToSketchPlane(pickedPoint.ClosestPointOnObject);
                                hitVertexBrep.SetSubObjectUnderCursor(hitBrepVertex,
                                            null,
                                            TopologyType.Vertex);
                                hitVertexBrep.Invalidate(ValidationTypes.GraphicAttributes);
                                HoveredBrepObject = hitVertexBrep;
                            }
                        }

                        // Edge hits are handled only when no vertex fallback applied, so vertices
                        // take priority over edges.
                        if (!snapAvailable)
                        {
                            // The hit sketch edge is projected onto this sketch plane. The cursor
                            // is moved to the closest curve point and then to an end, the midpoint
                            // or the closest point by CurveSnap.
                            if (hitSketchEdge is not null)
                            {
                                EdgeSnapAvailable = true;
                                VPGASketchObject hitEdgeSketch = pickedPoint.ObjectHit as VPGASketchObject;
                                if (hitEdgeSketch != null)
                                {
                                    projectedSketchEdge = SketchObject.ProjectSketchEdgeToSketchPlane(hitVertexSketch, hitSketchEdge);
                                    IwVector3d sketchPointFromScreen = SketchObject.Sketch.SketchPlane.TransformPoint(pickedPoint.ClosestPointOnObject);
                                    double t = projectedSketchEdge.ClosestPoint(sketchPointFromScreen);
                                    IwVector3d P1 = new IwVector3d();
                                    projectedSketchEdge.EvaluatePoint(t, out P1);
                                    CurveSnap(ref P1, projectedSketchEdge);
                                    updatedPoint = SketchObject.ProjectPointToSketchPlane(P1);
                                    hitVertexSketch.SetSubObjectUnderCursor(hitSketchEdge,
                                        null,
                                        TopologyType.Edge);
                                    hitVertexSketch.Invalidate(ValidationTypes.GraphicAttributes);
                                    pickedPoint.SubObjectHit = hitSketchEdge;
                                    pickedPoint.ClosestPointOnObject = updatedPoint;
                                }
                            }

                            // A brep edge is handled the same way as a sketch edge, using the
                            // brep's edge projection and recording the brep as hovered.
                            if (hitBrepEdge is not null)
                            {
                                EdgeSnapAvailable = true;
                                VPGABrepObject eitherHitBrep = pickedPoint.ObjectHit as VPGABrepObject;
                                if (eitherHitBrep != null)
                                {
                                    projectedSketchEdge = SketchObject.ProjectBrepEdgeToSketchPlane(hitBrep, hitBrepEdge);
                                    IwVector3d sketchPointFromScreen =
                                        SketchObject.Sketch.SketchPlane.TransformPoint(pickedPoint.ClosestPointOnObject);
                                    double t = projectedSketchEdge.ClosestPoint(sketchPointFromScreen);
                                    IwVector3d P1 = new IwVector3d();
                                    projectedSketchEdge.EvaluatePoint(t, out P1);
                                    CurveSnap(ref P1, projectedSketchEdge);
                                    updatedPoint = SketchObject.ProjectPointToSketchPlane(P1);
                                    eitherHitBrep.SetSubObjectUnderCursor(hitBrepEdge,
                                        null,
                                        TopologyType.Edge);
                                    eitherHitBrep.Invalidate(ValidationTypes.GraphicAttributes);
                                    HoveredBrepObject = eitherHitBrep;

                                    pickedPoint.SubObjectHit = hitBrepEdge;
                                    pickedPoint.ClosestPointOnObject = updatedPoint;

                                }
                            }
                        }
                    }

                    // Drawing aids apply only to free points that snapped to no geometry.
                    if (!snapAvailable && !EdgeSnapAvailable)
                    {
                        if (SketchObject.ViewportVertexAlignmentSnapping)
                        {
                            // Viewport vertex alignment adjusts the point against the preview
                            // executive's vertices before axis snapping runs.
                            SketchObject.VertexAlignmentSnap(ref updatedPoint, null, TempSketchExec);
                        }

                        bool axissnapped = false;
                        // Axis snapping locks the point to a horizontal or vertical line through
                        // an earlier vertex; originalPoint receives that vertex.
                        if (SketchObject.AxisSnapping)
                        {
                            {
                                IwVector3d originalPoint;
                                axissnapped = AxisSnap(ref updatedPoint, out originalPoint);
                                if (EdgeSnapAvailable && axissnapped)
                                {
                                    {
                                        IwSketchEdge sketchEdgeHit = pickedPoint.SubObjectHit as IwSketchEdge;
                                        IwCurve hit_curve = null;
                                        if (sketchEdgeHit != null)
                                        {
                                            hit_curve = sketchEdgeHit.Curve;
                                        }
                                        else if (projectedSketchEdge != null)
                                        {
                                            hit_curve = projectedSketchEdge;
                                        }
                                        if (hit_curve != null)
                                        {
                                            IwVector3d dir = updatedPoint - originalPoint;
                                            dir.Unitize();
                                            IwSolutionArray solutionArray = new IwSolutionArray(5);
                                            hit_curve.GlobalPointSolve(hit_curve.NaturalInterval, IwSolverOperationType.DirectedMinimize, originalPoint, 1E-12, null, dir, IwSolutionRequestedType.All, solutionArray);
                                            if (solutionArray.Size > 0)
                                            {
                                                // Among all directed-minimize solutions, the curve
                                                // point nearest the axis-snapped position is kept;
                                                // with no solutions the axis-snapped point stands.
                                                double currentDistance = Double.MaxValue;
                                                IwVector3d currentPosition = IwVector3d.Zero;
                                                foreach (IwSolution solution in solutionArray)
                                                {
                                                    IwVector3d tempCurvePoint = new IwVector3d();
                                                    hit_curve.EvaluatePoint(solution.StartValues[0], out tempCurvePoint);
                                                    double tempDist = tempCurvePoint.DistanceBetween(updatedPoint);
                                                    if (tempDist < currentDistance)
                                                    {
                                                        currentPosition = tempCurvePoint;
                                                        currentDistance = tempDist;
                                                    }
                                                }
                                                if (currentDistance < Double.MaxValue)
                                                {
                                                    updatedPoint = (currentPosition);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Angle and grid snapping run only when axis snapping did not apply. When
                        // both are on, grid snapping runs last and decides the final position.
                        if (!axissnapped)
                        {
                            if (SketchObject.AngleSnapping)
                            {
                                AngleSnap(ref updatedPoint);
                            }

                            if (SketchObject.GridSnapping)
                            {
                                GridSnap(ref updatedPoint);
                            }
                        }
                    }

                    // The snapped position is converted with the sketch object's node placement
                    // before it is stored on the picked point, and the preview is then refreshed.
                    pickedPoint.ClosestPointOnObject = SketchObject.NodePlacement.TransformPoint(updatedPoint);

                    // Send the command
                    SendPointCollectionCommand();
                }
            }
            finally
            {
                // Repaints are re-enabled before the single repaint, which also runs when a step
                // above throws.
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }
        #endregion

        // based off of Undo
        public virtual void RemoveLastPoint()
        {
            // The preview's latest command is undone first, if one exists, so it no longer shows
            // the removed point.
            if (TempSketchExec.CommandStack.CurrentCommand != null)
            {
                TempSketchExec.Undo(Teltazo.SubCommands.CommandStack.StackChangeType.Update);
            }

            // With several points only the last is dropped. With a single point the main sketch
            // executive is undone as well, stepping back into the committed geometry.
            if (m_selectedPoints.Size > 1)
            {
                m_selectedPoints.RemoveLast();
            }
            else if (m_selectedPoints.Size == 1)
            {
                SketchExec.Undo(Teltazo.SubCommands.CommandStack.StackChangeType.Update);
                SketchExec.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None);
                SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None);
            }
        }

        #region Drawing Aid Functions
        protected bool GridSnap(ref IwVector3d point)
        {
            // Rounds to the nearest grid node in x and y and sets z to 0. With grid size 10, (23,
            // 37, 5) becomes (2.3, 3.7), then (2, 4, 0), then (20, 40, 0). Math.Round rounds
            // halves to even, so 2.5 gives 2. The result is always true.
            point = point / SketchObject.GridSize.DistanceInUnits;
            IwVector3d newPoint = new IwVector3d(Math.Round(point.x), Math.Round(point.y), 0);
            newPoint = newPoint * SketchObject.GridSize.DistanceInUnits;
            point = newPoint;
            return true;
        }

        protected bool AxisSnap(ref IwVector3d point, out IwVector3d lastPoint)
        {
            // lastPoint stays zero when the preview has no vertices; otherwise it ends as the last
            // vertex examined or the one snapped to.
            lastPoint = IwVector3d.Zero;
            if (TempSketchExec is null)
                return false;
            // The snap distance is the sketch tolerance in pixels converted to world units: a
            // tolerance of 10 at 0.01 units per pixel gives 0.1.
            double width = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point);
            double goal = SketchObject.SnappingTolerance * width;
            IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
            TempSketchExec.Sketch.GetVertices( vertices,false);

            // Hack to fix bug for lines
            bool isLine = false;
            // With one preview vertex and at least two selected points, that vertex is moved to
            // the point before the cursor, and the snap line is drawn solid instead of dotted.
            if( vertices.Size == 1 && m_selectedPoints.Size >= 2 )
            {
                isLine = true;
                IwSelectedPoint cursorPoint = m_selectedPoints.NextToLastElement;
                vertices[0].Point = cursorPoint.ClosestPointOnObject;
            }

            // The last preview vertex is dropped so the point being placed is not tested against
            // itself.
            if( vertices.Size > 1 )
            {
                vertices.RemoveLast();
            }

            // Vertices are tested in order and the x axis before the y axis; the first line within
            // the snap distance wins.
            foreach( IwSketchVertex vertex in vertices )
            {
                lastPoint = vertex.Point;
                IwVector3d diff = point - lastPoint;
                if (!diff.IsZeroVector())
                {
                    // Only the x and y axes are tested, since the points lie in the sketch plane.
                    for (int i = 0; i < 2; ++i)
                    {
                        IwVector3d axis = new IwVector3d(0.0, 0.0, 0.0);
                        axis[i] = 1.0;
                        double d;
                        IwGeometryUtilities.LinePointDistance(lastPoint, axis, point, out d);
                        // Example: vertex (0,0), point (5, 0.05) and snap distance 0.1. The
                        // distance to the x-axis line is 0.05, so the point becomes (5, 0).
                        if (d < goal)
                        {
                            // The offset is projected onto the axis, keeping the distance along it
                            // and dropping the cross component.
                            diff = axis * diff.Dot(axis);
                            point = lastPoint + diff;
                            IwAxis2Placement plane = TempSketchExec.Sketch.SketchPlane;
                            // The guide line is drawn in world space from the vertex to the
                            // snapped point, solid black for a single line and dotted red
                            // otherwise.
                            if (isLine)
                            {
                                Global.ActiveViewport.DrawScreenSpaceLine(plane.TransformPoint(lastPoint), plane.TransformPoint(point), 2, ConvertColors.IwColorFromWMColor(Colors.Black));
                            }
                            else
                            {
                                Global.ActiveViewport.DrawDottedLine(plane.TransformPoint(lastPoint), plane.TransformPoint(point), 5 * width, 5 * width, width, ConvertColors.IwColorFromWMColor(Colors.Red));
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        protected bool AngleSnap(ref IwVector3d point)
        {
            if (TempSketchExec is null)
                return false;
            double width = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point);
            double goal = SketchObject.SnappingTolerance * width;
            bool snap = false;
            IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
            TempSketchExec.Sketch.GetVertices(vertices,false);
            int vcount = vertices.Size;
            // Fewer than two preview vertices give no pivot, so no angle snap happens.
            if (vcount < 2)
                return false;
            IwVector3d orig, last, dir;
            // With three or more vertices the pivot is the second-to-last vertex. The reference
            // direction runs from the vertex before it, stepping back one more when those two
            // coincide and a fourth vertex exists.
            if (vcount > 2)
            {
                orig = vertices[vcount - 3].Point;
                last = vertices[vcount - 2].Point;
                if (orig == last && vertices.Size >= 4)
                    orig = vertices[vcount - 4].Point;
                dir = last - orig;
            }
            else
            {
                // With exactly two vertices the pivot is the first vertex and the reference
                // direction is the plane's x axis.
                last = vertices[vcount - 2].Point;
                dir = new IwVector3d(1.0, 0.0, 0.0);
            }
            IwVector3d diff = point - last;
            // Adding half a step before cutting off the remainder rounds to the nearest multiple.
            // With a 15 degree step and a 38 degree angle: 38 + 7.5 = 45.5, 45.5 % 15 = 0.5, so
            // theta is 45 degrees.
            double angle = diff.AngleBetweenInDegrees(dir) + ((double)SketchObject.SnappingAngleDeg.InDegrees() / 2.0);
            double theta = IwMath.DegreesToRadians((angle - (angle % SketchObject.SnappingAngleDeg.InDegrees())));
            // Rotates the reference direction by theta within the xy plane using the standard 2D
            // rotation.
            double x = Math.Cos(theta) * dir.x - Math.Sin(theta) * dir.y;
            double y = Math.Sin(theta) * dir.x + Math.Cos(theta) * dir.y;
            IwVector3d newDir = new IwVector3d(x, y, 0.0);
            // A near-zero direction is left as it is instead of being unitized.
            if (newDir.Length() > 1e-12)
                newDir.Unitize();
            double d;
            IwGeometryUtilities.LinePointDistance(last, newDir, point, out d);
            // Snaps only when the point is within the pixel-based snap distance of the rotated
            // line, then projects it onto that line and draws a dotted guide.
            if (d < goal)
            {
                diff = newDir * diff.Dot(newDir);
                point = last + diff;
                IwAxis2Placement plane = SketchExec.Sketch.SketchPlane;
                IwVector3d worldOrig = plane.TransformPoint(last);
                IwVector3d worldPoint = plane.TransformPoint(point);
                Global.ActiveViewport.DrawDottedLine(worldOrig, worldPoint, 2, 2, 1, ConvertColors.IwColorFromWMColor(Colors.Red));
                snap = true;
            }
            // The rotation by minus theta covers the other side of the reference direction. It
            // tests the point as possibly already moved above, and if this check also passes it
            // decides the final position.
            x = Math.Cos(-1.0 * theta) * dir.x - Math.Sin(-1.0 * theta) * dir.y;
            y = Math.Sin(-1.0 * theta) * dir.x + Math.Cos(-1.0 * theta) * dir.y;
            newDir = new IwVector3d(x, y, 0.0);
            if (newDir.Length() > 1e-12)
                newDir.Unitize();
            IwGeometryUtilities.LinePointDistance(last, newDir, point, out d);
            if (d < goal)
            {
                diff = newDir * diff.Dot(newDir);
                point = last + diff;
                IwAxis2Placement plane = SketchExec.Sketch.SketchPlane;
                IwVector3d worldOrig = plane.TransformPoint(last);
                IwVector3d worldPoint = plane.TransformPoint(point);
                Global.ActiveViewport.DrawDottedLine(worldOrig, worldPoint, 2, 2, 1, ConvertColors.IwColorFromWMColor(Colors.Red));
                snap = true;
            }
            return snap;
        }

        /// <summary>
        /// Tries, in order, the curve start, the end and the point at the middle of the parameter
        /// interval, each within the pixel-based snap distance. Failing those it moves to the
        /// closest curve point, so the result is always true.
        /// </summary>
        protected bool CurveSnap(ref IwVector3d point, IwCurve curve)
        {
            double width = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point);
            double goal = SketchObject.SnappingTolerance * width;
            IwVector3d start = default, end = default;
            curve.GetEnds(out start, out end);
            if (point.DistanceBetween(start) < goal)
            {
                point = (start);
                return true;
            }
            if (point.DistanceBetween(end) < goal)
            {
                point = (end);
                return true;
            }
            // The middle point is taken at the parameter midpoint, which need not be the midpoint
            // by length.
            IwVector3d mid = new IwVector3d();
            curve.EvaluatePoint(curve.NaturalInterval.Evaluate(0.5), out mid);
            if (point.DistanceBetween(mid) < goal)
            {
                point = (mid);
                return true;
            }
            double t2 = curve.ClosestPoint(point);
            IwVector3d closestPointOnCurve = new IwVector3d();
            curve.EvaluatePoint(t2, out closestPointOnCurve);
            point = closestPointOnCurve;
            return true;
        }
        #endregion

        #region Turn Snapping On and Off
        /// <summary>
        /// One flag guards every turn-off and turn-on pair: a turn-off while it is set does
        /// nothing, and a turn-on restores only the settings its own method covers. Being static in
        /// a generic class, these fields are shared per CMDTYPE, not per instance.
        /// </summary>
        private static bool snappingOff = false;
        private static bool vertexSnapping_save, edgeSnapping_save, axisSnapping_save;
        private static bool viewportVertexAlignmentSnaping_save, angleSnapping_save, gridSnapping_save;

        /// <summary>
        /// Restores the vertex snapping value saved by the last turn-off, and only when snapping is
        /// marked off.
        /// </summary>
        public void TurnOnVertexSnapping()
        {
            if (snappingOff)
            {
                snappingOff = false;
                SketchObject.VertexSnapping = vertexSnapping_save;
            }
        }

        /// <summary>
        /// Saves the current vertex snapping value before disabling it, so the matching turn-on can
        /// restore it.
        /// </summary>
        public void TurnOffVertexSnapping()
        {
            if (snappingOff)
                return;
            snappingOff = true;
            vertexSnapping_save = SketchObject.VertexSnapping;
            SketchObject.VertexSnapping = false;
        }

        public void TurnOnAxisSnapping()
        {
            if (snappingOff)
            {
                snappingOff = false;
                SketchObject.AxisSnapping = axisSnapping_save;
            }
        }

        public void TurnOffAxisSnapping()
        {
            if (snappingOff)
                return;
            snappingOff = true;
            axisSnapping_save = SketchObject.AxisSnapping;
            SketchObject.AxisSnapping = false;
        }

        /// <summary>
        /// Puts back all saved snapping switches and clears the shared flag.
        /// </summary>
        public void TurnOnSnapping()
        {
            if (snappingOff)
            {
                snappingOff = false;
                SketchObject.EdgeSnapping = edgeSnapping_save;
                SketchObject.VertexSnapping = vertexSnapping_save;
                SketchObject.AxisSnapping = axisSnapping_save;
                SketchObject.ViewportVertexAlignmentSnapping = viewportVertexAlignmentSnaping_save;
                SketchObject.AngleSnapping = angleSnapping_save;
                SketchObject.GridSnapping = gridSnapping_save;
            }
        }

        /// <summary>
        /// Saves the snapping switches and disables the ones listed below; it returns at once if
        /// snapping is already marked off.
        /// </summary>
        public void TurnOffSnapping()
        {
            if (snappingOff)
                return;
            snappingOff = true;
            edgeSnapping_save = SketchObject.EdgeSnapping;
            vertexSnapping_save = SketchObject.VertexSnapping;
            axisSnapping_save = SketchObject.AxisSnapping;
            viewportVertexAlignmentSnaping_save = SketchObject.ViewportVertexAlignmentSnapping;
            angleSnapping_save = SketchObject.AngleSnapping;
            gridSnapping_save = SketchObject.GridSnapping;
            SketchObject.VertexSnapping = false;
            SketchObject.AxisSnapping = false;
            SketchObject.ViewportVertexAlignmentSnapping = false;
            SketchObject.AngleSnapping = false;
            SketchObject.GridSnapping = false;
        }
        #endregion

        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Create a sketch so that we can draw temp bars during sketch planes and generically during the mode
            if( SketchExec != null )
            {
                // The preview sketch shares the main sketch's plane, so coordinates from the
                // preview can be transformed with either plane.
                IwSketch sketch = new IwSketch();
                sketch.SketchPlane = SketchExec.Sketch.SketchPlane;
                // The preview executive is bound to this mode and the new sketch; all temporary
                // commands run on it so that the main sketch's history stays untouched.
                TempSketchExec = new SketchExecutive(this, sketch);
                if( SketchExec.CurrentSelection != null )
                {
                    TempSketchExec.CurrentSelection = SketchExec.CurrentSelection.Copy();
                }

                // Marks the executive so that it is treated as a temporary preview sketch.
                TempSketchExec.IsTemporarySketch = true;

                // The initial vertex has to be at the local origin of the sketch plane
                IwVector3d localOrigin = new IwVector3d(0.0, 0.0, 0.0);
                IwSketchVertex initialSketchVertex = new IwSketchVertex(
                    sketch,
                    localOrigin);
            }
            // The main sketch selection is cleared only after the preview has copied it.
            SketchExec.ClearSelection();
            base.BeginMode(workingCommand);
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // Cleanup runs before the base class ends the mode, so selections and the mode stack
            // are settled first.
            FinishCommand( cancelCommand );
            base.EndMode( cancelCommand );
            // The property grid goes back to the sketch object being edited, replacing the command
            // shown while drawing.
            GlobalCore.UICallback.SetPropertyGridObject(GlobalCore.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand != null)
            {
                CurrentCommand = default;
                
            }
            // The preview executive is disposed and cleared here, so Render and snapping see null
            // after the mode ends.
            if (TempSketchExec != null)
            {
                TempSketchExec.Dispose();
                TempSketchExec = null;
            }
            CurrentCommand = default;
            ActivePermanentCommand = null;
            InactiveTemporaryCommand = null;

        }

        #region IDisposable Support

        /// <summary>
        /// Only the reference to the hovered brep is dropped; a repeated call is skipped once
        /// IsDisposed is set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // The hovered brep belongs to the model, so only the reference to it is
                    // dropped here; everything else is handled by the base class.
                    HoveredBrepObject = null;
                }

                base.Dispose(disposing);
            }
        }

        #endregion
    }

}
