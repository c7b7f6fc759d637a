/*
 * Drives the interactive creation of a sketch dimension. Mouse picks become selected points that
 * snap to sketch vertices or edges, and the last point follows the cursor until a third point
 * places the dimension through CurrentCommand. Property changes on that command re-run it. Typed
 * values are written into the matching sketch dimension and the constraint solver is re-run.
 * BeginMode snapshots the sketch into SavedSketchStream; Accept and EndMode together decide
 * whether the command is kept or undone on cancel. The second half is a small stroke font that
 * draws text as polylines in the textPlacement frame.
 */
using System;
using System.ComponentModel;
using System.IO;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Abstract base for dimension-creation modes. Each subclass must supply SubObjectPickingFilter
    /// and CalculateValue, and may narrow which picks count through
    /// IsValidSelectionSubObjectForCommand.
    /// </summary>
    public abstract class AbstractCreateDimensionCmdMode : AbstractSubObjectPointCollectionCmdMode
    {
        /// <summary>
        /// When true, MyOnCommandPropChange ignores every PropertyChanged event. A caller can set
        /// it around a batch of command property writes so the command is not re-executed after
        /// each write.
        /// </summary>
        public bool PropertyChangeNotificationTurnedOff;
        /// <summary>
        /// Re-entrancy guard, true only while MyOnCommandPropChange is running
        /// PublicExecuteInternal. Property changes raised by that execution are then ignored
        /// instead of starting a nested execution.
        /// </summary>
        private bool executingPropertyChange;

        /// <summary>
        /// Snapshot of the sketch written by BeginMode and rewound to position 0, so a reader
        /// starts at the beginning. BeginMode disposes any previous stream before replacing it.
        /// EndMode only checks it for null on cancel.
        /// </summary>
        public MemoryStream SavedSketchStream { get; set; }

        /// <summary>
        /// Set to false whenever a new non-null command is assigned, and to true by Accept. EndMode
        /// reads it to choose between keeping the command and undoing it on cancel.
        /// </summary>
        public bool CurrentCommandIsAccepted;

        /// <summary>
        /// Passed to Selection.PickPoint in PickPointAndAdd, so each subclass decides which kinds
        /// of sub-object a pick can hit.
        /// </summary>
        public abstract IwSubObjectFilterType SubObjectPickingFilter { get; }

        /// <summary>
        /// Frame that DrawPartialCharacter maps every glyph point through before drawing. The
        /// placement overload of DrawString swaps it for one call and then installs a fresh
        /// placement built the same way as this initial value.
        /// </summary>
        private IwAxis2Placement textPlacement = new IwAxis2Placement(false);

        /// <summary>
        /// This and IsStickyCommand both return a constant true, so every derived dimension mode
        /// reports these answers unless it overrides them again.
        /// </summary>
        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        public override bool IsStickyCommand()
        {
            return true;
        }

        /// <summary>
        /// Both ID lists are read straight from CurrentCommand. Reading either one while
        /// CurrentCommand is null throws NullReferenceException.
        /// </summary>
        public IwTArray<Guid> EdgeIDs => CurrentCommand.EdgeIDs;

        public IwTArray<Guid> VertexIDs => CurrentCommand.VertIDs;

        /// <summary>
        /// Glyph drawing uses the stored placement from this point on, until another call replaces
        /// it.
        /// </summary>
        public void SetTextPlacement(IwAxis2Placement textSystem)
        {
            textPlacement = textSystem;
        }

        /// <summary>
        /// Backing field for CurrentCommand. Write to it only through the property setter, so the
        /// PropertyChanged subscription stays paired with the field's value.
        /// </summary>
        private AbstractCreateSketchDimensionCmd m_currentCommand;
        /// <summary>
        /// Keeps exactly one command subscribed to MyOnCommandPropChange. The old command is
        /// unsubscribed before the new one is subscribed. A non-null value is also marked not yet
        /// accepted and shown in the property grid; assigning null only clears the field.
        /// </summary>
        public virtual AbstractCreateSketchDimensionCmd CurrentCommand
        {
            get
            {
                return m_currentCommand;
            }
            set
            {
                // The early return prevents a second subscription. Subscribing the same command
                // twice would make each property change execute it twice.
                if (m_currentCommand == value) // no change - if cmd's are the same, or both are null
                {
                    return;
                }

                // Detach the outgoing command first, so a command that is no longer current cannot
                // trigger re-execution.
                if (m_currentCommand != null)
                    m_currentCommand.PropertyChanged -= MyOnCommandPropChange;

                if (value != null)
                {
                    // A freshly assigned command starts unaccepted, so EndMode treats a cancel as
                    // an undo until Accept is called.
                    CurrentCommandIsAccepted = false;

                    m_currentCommand = value;
                    m_currentCommand.PropertyChanged += MyOnCommandPropChange;
                    // Only the non-null branch updates the property grid. Clearing the command
                    // leaves the grid as it is; EndMode points the grid back at the editing sketch
                    // object itself.
                    GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);
                }
                else
                {
                    m_currentCommand = value; // set to null
                }
            }
        }

        public abstract void CalculateValue();

        /// <summary>
        /// Hook for subclasses; the base version accepts every pick. When it returns false,
        /// SnapSelectedPointToGeometry clears the hit sub-object, so the point is kept but not
        /// snapped.
        /// </summary>
        public virtual bool IsValidSelectionSubObjectForCommand(IwSelectedPoint selPnt)
        {
            return true;
        }

        /// <summary>
        /// Moves the picked point onto the geometry that was hit. A vertex hit takes the vertex
        /// position exactly. An edge hit is projected onto the edge curve by finding the curve
        /// parameter nearest the current point and evaluating the curve there. Any other hit, or no
        /// hit, leaves the point as picked.
        /// </summary>
        public void SnapSelectedPointToGeometry(IwSelectedPoint selPnt)
        {
            // Rejection runs before snapping, so a sub-object refused by the subclass can never
            // pull the point onto itself.
            if (!IsValidSelectionSubObjectForCommand(selPnt))
                selPnt.SubObjectHit = null;

            // The guard tests ObjectHit, not SubObjectHit. If the sub-object was cleared above,
            // both casts below yield null and the point stays unsnapped.
            if (selPnt.ObjectHit != null)
            {
                IwSketchVertex v = selPnt.SubObjectHit as IwSketchVertex;

                if (v != null)
                {
                    // Return here so a vertex hit never reaches the edge projection below.
                    selPnt.ClosestPointOnObject = v.Point;
                    return;
                }

                IwSketchEdge e = selPnt.SubObjectHit as IwSketchEdge;

                if (e != null)
                {
                    // Example: for a straight edge lying on the x axis and a pick at (3, 2), the
                    // closest parameter evaluates to (3, 0), which replaces the picked point.
                    double t = e.Curve.ClosestPoint(selPnt.ClosestPointOnObject);
                    IwVector3d pnt = default;
                    e.Curve.EvaluatePoint(t, out pnt);
                    selPnt.ClosestPointOnObject = pnt;
                }
            }
        }

        /// <summary>
        /// Rebuilds the under-cursor highlight from the sub-objects hit by every selected point.
        /// Only sub-objects that implement IIdentifiable are collected; points with no hit or
        /// another type are skipped.
        /// </summary>
        public void ShowObjectsInSelectedPointsAsUnderCursor()
        {
            IwTArray<IIdentifiable> objectsUnderCursor = new();

            foreach (var sp in SelectedPoints)
            {
                if (sp.SubObjectHit != null)
                {
                    IIdentifiable obj = sp.SubObjectHit as IIdentifiable;
                    if (obj != null)
                    {
                        objectsUnderCursor.Add(obj);
                    }
                }
            }
            // The old highlight is always cleared, so stale highlights disappear even when no
            // selected point hit anything.
            SketchObject.ClearSubObjectsUnderCursor(false, true);
            // The set call is skipped when the list is empty, leaving the sketch with no
            // highlighted sub-objects.
            if (objectsUnderCursor.Size > 0)
                SketchObject.SetSubObjectsUnderCursor(objectsUnderCursor);
        }

        /// <summary>
        /// Re-executes the current command when one of its properties changes. Events are dropped
        /// while notifications are turned off, while an execution is already running, when there is
        /// no command, or when the sender is not the current command.
        /// </summary>
        public void MyOnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            // The command is read once, so the sender comparison and the execution below use the
            // same instance.
            AbstractCreateSketchDimensionCmd cmd = CurrentCommand;

            if (PropertyChangeNotificationTurnedOff || executingPropertyChange)
                return;

            // A command that was replaced but still raises events is filtered out here, so only
            // the current command is re-executed.
            if (cmd == null || sender != cmd)
            {
                return;
            }


            // The guard is set before executing, and the finally block clears it even if execution
            // throws. Without the finally, one failure would leave the flag stuck and block every
            // later re-execution.
            this.executingPropertyChange = true;

            try
            {
                cmd.PublicExecuteInternal();
            }
            finally
            {
                this.executingPropertyChange = false;
            }

        }

        /// <summary>
        /// Applies a typed value to the dimension being created. Text that fails numeric conversion
        /// returns Error and changes nothing. With a command present, the text is sent to the
        /// sketch dimension whose GUID matches the command, the sketch is re-solved, and the views
        /// are refreshed. Without a command, the base class handles the text. Both of those paths
        /// return Success.
        /// </summary>
        public override IwStatus SendKeyboardString(string keyboardString)
        {
            double theValue;

            if (ConvertStringToDoubleValue(keyboardString, out theValue) != IwParameterStatus.Success)
                return IwStatus.Error;

            if (CurrentCommand != null)
            {
                CurrentCommand.GetDimensionValue(); // calc value based on points
                var dimGuid = CurrentCommand.DimensionID; // get guid
                var dim = SketchExec.Sketch.GetDimensionFromGuid(dimGuid);
                // The original string, not the parsed double, is handed to the dimension; the
                // conversion above only acts as the accept-or-reject check.
                VPGASketchSubObjectSelectionCmdMode.SendStringToDimension(SketchObject, dim, keyboardString);
                // The sketch is re-solved after the dimension value changes. A solver result other
                // than Ok raises the assertion, but the refresh and repaint below still run.
                if (GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(this.SketchExec.Sketch) !=
                    SolverResultFlag.Ok)
                {// throw up error dialog
                    IwAssert.Fails("Fails to Solve All Parameters and Update Dimensions");
                }

                GlobalCore.UICallback.RefreshObjectViewer();
                // Both validation flags are combined with a bitwise OR, so constraints and
                // geometry are marked stale in one call.
                GeomObject.Invalidate(ValidationTypes.SketchConstraints | ValidationTypes.Geometry);
                Global.RepaintAllViews();
            }
            else
            {
                base.SendKeyboardString(keyboardString);
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Draws the label "Value = " followed by the typed text, offset 20 and 25 from the last
        /// recorded mouse position. With nothing typed it uses size 14 in the platform text color.
        /// Once any text is typed it switches to size 18 in opaque black.
        /// </summary>
        public void DrawKeyboardNearCursor(string originalValue)
        {
            int drawSize = 14;
            IwColor color = Global.PlatformSettings.TextColor;
            if (this.KeyboardInput != null && this.KeyboardInput.Length > 0)
            {
                drawSize = 18;
                color.A = 255;
                color.R = 0;
                color.G = 0;
                color.B = 0;
            }

            // lastMouseX and lastMouseY are only set by PickPointAndAdd, so before the first pick
            // the label is placed relative to (0, 0).
            DrawTextNearCursor("Value = " + this.KeyboardInput, lastMouseX, lastMouseY, 20, 25, drawSize, color);
        }

        /// <summary>
        /// On every frame, all three pick requirement flags are cleared before the value label and
        /// the base rendering are drawn.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            RequirePickEdges = false;
            RequirePickFaces = false;
            RequirePickVertices = false;

            if (this.CurrentCommand != null)
            {
                // The label is drawn only while a command exists. The value computed here is
                // passed as the argument, but the label text itself comes from KeyboardInput.
                DrawKeyboardNearCursor(CurrentCommand.GetDimensionValue().ToString());
            }

            base.Render(viewport);
        }
        /// <summary>
        /// Tracks the cursor with the trailing selected point. Repaints are suspended during the
        /// update and re-enabled in the finally block, followed by a single repaint, so the
        /// intermediate steps never draw and the flag is restored even if picking throws.
        /// </summary>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                PickPointAndAdd(mData.X, mData.Y);

                // Once three points are held, the third one, which follows the cursor, positions
                // the dimension. This branch requires CurrentCommand to be non-null. Line drawing
                // between points is switched off at this stage.
                if (SelectedPoints.Size == 3)
                {
                    this.SkipDrawingLinesBetweenPoints = true;
                    CurrentCommand.Position = SelectedPoints.LastElement.ClosestPointOnObject;
                    CurrentCommand.UpdateCommandIfInvalid();
                    // Constraints are validated after the position update, and the sub-object
                    // selection is then marked stale, so the next repaint reflects both the new
                    // placement and the highlight.
                    SketchObject.Validate(ValidationTypes.SketchConstraints);

                    SketchObject.Invalidate(ValidationTypes.SubObjectSelection);
                }
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Picks under the screen position, snaps the result, and stores it as the trailing
        /// selected point. The result is appended only when the list is empty; otherwise it
        /// overwrites the last element. Mouse motion therefore moves the latest point instead of
        /// adding new ones. The snapped point is also returned.
        /// </summary>
        public IwSelectedPoint PickPointAndAdd(int screenX, int screenY)
        {
            PickingExecutive.Instance.PerformPickingAt(screenX, screenY);
            // The mouse position is recorded here for DrawKeyboardNearCursor, which places the
            // value label relative to it.
            lastMouseX = screenX;
            lastMouseY = screenY;
            IwSelectedPoint pnt;
            IwSelectionType selType = IwSelectionType.None;
            // Hits from earlier picks are cleared before the new pick, so they cannot carry over
            // into it.
            Teltazo.VPGATopLevelObjects.Global.ClearSelectionHits();
            pnt = Selection.PickPoint(screenX, screenY, SubObjectPickingFilter, selType, Global.ActiveViewport);
            SnapSelectedPointToGeometry(pnt);
            // Example: with two points already held, the new pick replaces the second; with none,
            // the pick becomes the first and only point.
            if (SelectedPoints.Size == 0)
            {
                SelectedPoints.Add(pnt);
            }
            else
            {
                SelectedPoints.LastElement = pnt;
            }

            // The highlight is refreshed after the list changes, so it always matches the current
            // selected points.
            ShowObjectsInSelectedPointsAsUnderCursor();
            return pnt;
        }

        /// <summary>
        /// Last screen position seen by PickPointAndAdd. Both start at 0.
        /// </summary>
        int lastMouseX;
        int lastMouseY;

        /// <summary>
        /// A right-button press leaves the mode by popping it from the command mode controller. Any
        /// other button only records that the mouse is down.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            MouseIsDown = true;
            if (mData.RightButton)
            {
                Global.CommandModeController.PopCommandMode(false, false);
            }
        }

        protected bool CheckAcceptedCurveType(IwSketchEdge edge)
        {
            return true;
        }

        /// <summary>
        /// Marks the current command as accepted, so EndMode will keep it rather than undo it. If
        /// points were picked, they are cleared and FirstPoint is set, so the next pick starts a
        /// new dimension. Both branches repaint.
        /// </summary>
        public override void Accept()
        {
            CurrentCommandIsAccepted = true;
            if (SelectedPoints.Size > 0)
            {
                SelectedPoints.ReSet();
                FirstPoint = true;
                SketchObject.Invalidate(ValidationTypes.SketchConstraints);
                Global.RepaintAllViews();
            }
            else
            {
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Writes the current sketch into a new memory stream, disposing any earlier snapshot
        /// first. The stream is flushed and rewound to position 0, so it can be read back from the
        /// start.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            if (SavedSketchStream != null)
                SavedSketchStream.Dispose();

            SavedSketchStream = new();

            IwSketch.WriteSketchToMemoryStream(SketchExec.Sketch, SavedSketchStream);
            SavedSketchStream.Flush();
            SavedSketchStream.Position = 0;

            // World-space length of one screen pixel, measured at the world origin of the active
            // viewport.
            dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
        }

        /// <summary>
        /// Finishes the mode. An accepted command is dropped before base.EndMode so it is not
        /// undone, and any cancel is ignored. A canceled, unaccepted command is undone one step.
        /// The property grid then returns to the editing sketch object, the command is cleared, and
        /// the selected points are reset.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            // The caller's flag is kept because cancelCommand is overwritten in the accepted
            // branch; the final invalidation step needs the original value.
            bool origCancelCommand = cancelCommand;

            if (CurrentCommandIsAccepted) // if accept called, we ignore cancel 
            {
                CurrentCommand = null; // set to null indicates no undo
                cancelCommand = false;
            } // ignore cancel if accept called
            else if (origCancelCommand && CurrentCommand != null) // if cancel called and non-null, it is not sticky command
            {
                // Example: cancel with an unaccepted command runs its undo with MoveBack before
                // the base class ends the mode with cancel still true.
                CurrentCommand.PublicUndoInternal(CommandStack.StackChangeType.MoveBack);
            }

            Global.GetSelectionCmdMode().ExternalAddToSelectionOption = false;

            base.EndMode(cancelCommand);

            // The "as" cast yields null when the editing object is not a VPGASketchObject, so the
            // grid is then given null.
            GlobalCore.UICallback.SetPropertyGridObject(GlobalCore.UICallback.GetEditingObject() as VPGASketchObject);

            // In the non-accepted paths the command is still set here. Clearing it through the
            // property detaches MyOnCommandPropChange.
            if (CurrentCommand != null)
                CurrentCommand = null;

            SelectedPoints.ReSet();

            // This uses the original cancel flag, so a cancel that arrives after Accept still
            // triggers the constraint invalidation, even though the undo was skipped.
            if (origCancelCommand)
            {
                if(SavedSketchStream != null)
                    SketchObject.Invalidate(ValidationTypes.SketchConstraints);
            }
        }

        /// <summary>
        /// Appends a closed seven-point loop, 0.4 wide and 0.5 tall, that starts and ends at point
        /// and bulges to the right. It appends to pts without clearing it, so callers reset the
        /// list before reusing it. B, P and R use it for their bowls.
        /// </summary>
        public void SemiCircleRight(IwVector3d point, IwTArray<IwVector3d> pts)
        {
            pts.Add(point + new IwVector3d(0.0, 0.0));
            pts.Add(point + new IwVector3d(0.0, 0.5));
            pts.Add(point + new IwVector3d(0.3, 0.5));
            pts.Add(point + new IwVector3d(0.4, 0.4));
            pts.Add(point + new IwVector3d(0.4, 0.1));
            pts.Add(point + new IwVector3d(0.3, 0.0));
            pts.Add(point + new IwVector3d(0.0, 0.0));
        }



        /// <summary>
        /// Maps each glyph point in place: first scale, then offset by the character origin, then
        /// transform through textPlacement. The result is drawn as one polyline in the sketch
        /// constraint color. Example: glyph point (0.4, 1.0) with scale 2 and origin (1, 0) becomes
        /// (1.8, 2.0) before the placement transform. Because the list is overwritten, callers
        /// reset it before adding the next stroke.
        /// </summary>
        public void DrawPartialCharacter(IwVector3d offset, double scale, IwTArray<IwVector3d> pts)
        {
            for (int i = 0; i < pts.Size; i++)
            {
                pts[i] = offset + scale * pts[i];
                pts[i] = textPlacement.TransformPoint(pts[i]);
            }

            Global.ActiveViewport.DrawScreenSpacePolyline(pts, scale, Global.PlatformSettings.SketchConstraintDefaultColor, false);
        }

        /// <summary>
        /// Builds a closed 0.1 by 0.1 square whose lower-left corner is localOrigin in glyph units,
        /// then draws it at the character origin. Periods, commas and the dots of i and j use it.
        /// </summary>
        public void DrawDot(IwVector3d localOrigin, IwVector3d point, double scale)
        {
            IwTArray<IwVector3d> pts = new();
            pts.Add(localOrigin + new IwVector3d(0.0, 0.0));
            pts.Add(localOrigin + new IwVector3d(0.1, 0.0));
            pts.Add(localOrigin + new IwVector3d(0.1, 0.1));
            pts.Add(localOrigin + new IwVector3d(0.0, 0.1));
            pts.Add(localOrigin + new IwVector3d(0.0, 0.0));
            DrawPartialCharacter(point, scale, pts);
        }

        /// <summary>
        /// Draws a closed loop 0.4 wide and 0.5 tall with clipped corners, in its own list. It
        /// forms the bowl of a, b, d, g, o, p and q.
        /// </summary>
        public void DrawLowerCircle(IwVector3d point, double scale)
        {
            IwTArray<IwVector3d> pts = new();
            pts.Add(new IwVector3d(0.3, 0.5));
            pts.Add(new IwVector3d(0.4, 0.4));
            pts.Add(new IwVector3d(0.4, 0.1));
            pts.Add(new IwVector3d(0.3, 0.0));
            pts.Add(new IwVector3d(0.1, 0.0));
            pts.Add(new IwVector3d(0.0, 0.1));
            pts.Add(new IwVector3d(0.0, 0.4));
            pts.Add(new IwVector3d(0.1, 0.5));
            pts.Add(new IwVector3d(0.3, 0.5));
            DrawPartialCharacter(point, scale, pts);
        }

        /// <summary>
        /// Draws one glyph from strokes in unit cell coordinates. Glyphs are 0.4 wide; capitals,
        /// digits and tall stems reach 1.0, lowercase bodies reach 0.5, and descenders go down to
        /// -0.5. Each stroke is a separate polyline. Characters with no case here, such as a space,
        /// draw nothing.
        /// </summary>
        public void DrawCharacter(char ch, IwVector3d point, double scale)
        {
            IwTArray<IwVector3d> pts = new();

            switch (ch)
            {
                case (','):
                    // A comma is the period-style dot plus a short tail from (0.3, 0) down to
                    // (0.15, -0.2), below the baseline.
                    DrawDot(new IwVector3d(0.2, 0.0), point, scale);
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.15, -0.2));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('('):
                    pts.Add(new IwVector3d(0.2, 0.0));
                    pts.Add(new IwVector3d(0.05, 0.2));
                    pts.Add(new IwVector3d(0.0, 0.4));
                    pts.Add(new IwVector3d(0.0, 0.6));
                    pts.Add(new IwVector3d(0.05, 0.8));
                    pts.Add(new IwVector3d(0.2, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case (')'):
                    pts.Add(new IwVector3d(0.2, 0.0));
                    pts.Add(new IwVector3d(0.35, 0.2));
                    pts.Add(new IwVector3d(0.4, 0.4));
                    pts.Add(new IwVector3d(0.4, 0.6));
                    pts.Add(new IwVector3d(0.35, 0.8));
                    pts.Add(new IwVector3d(0.2, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('-'):
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('.'):
                    DrawDot(new IwVector3d(0.15, 0.0), point, scale);
                    break;
                // a, b and d share the lower bowl and differ only in the stem: a on the right to
                // 0.5, b on the left to 1.0, and d on the right to 1.0.
                case ('a'):
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('b'):
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('c'):
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.0, 0.4));
                    pts.Add(new IwVector3d(0.1, 0.5));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.4));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('d'):
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('e'):
                    pts.Add(new IwVector3d(0.0, 0.3));
                    pts.Add(new IwVector3d(0.4, 0.3));
                    pts.Add(new IwVector3d(0.4, 0.4));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.1, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.4));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // f is drawn as two strokes: the hooked stem first, then the cross bar at height
                // 0.5 after the list is reset.
                case ('f'):
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.1, 0.9));
                    pts.Add(new IwVector3d(0.2, 1.0));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // g adds a right stem that runs from the bowl top down to a hook ending at (0,
                // -0.3) in the descender area.
                case ('g'):
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0.5));
                    pts.Add(new IwVector3d(0.4, -0.4));
                    pts.Add(new IwVector3d(0.3, -0.5));
                    pts.Add(new IwVector3d(0.1, -0.5));
                    pts.Add(new IwVector3d(0.0, -0.4));
                    pts.Add(new IwVector3d(0.0, -0.3));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('h'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.4));
                    pts.Add(new IwVector3d(0.1, 0.5));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.4));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // i is a stem up to 0.5 with a dot placed above it at height 0.6.
                case ('i'):
                    pts.Add(new IwVector3d(0.2, 0.0));
                    pts.Add(new IwVector3d(0.2, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    DrawDot(new IwVector3d(0.15, 0.6), point, scale);
                    break;
                case ('j'):
                    pts.Add(new IwVector3d(0.0, -0.3));
                    pts.Add(new IwVector3d(0.0, -0.4));
                    pts.Add(new IwVector3d(0.1, -0.5));
                    pts.Add(new IwVector3d(0.3, -0.5));
                    pts.Add(new IwVector3d(0.4, -0.4));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    DrawDot(new IwVector3d(0.3, 0.6), point, scale);
                    break;
                case ('k'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.4));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.4));
                    pts.Add(new IwVector3d(0.4, 0.8));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('l'):
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.2, 1.0));
                    pts.Add(new IwVector3d(0.2, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('m'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.2, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('n'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('o'):
                    DrawLowerCircle(point, scale);
                    break;
                case ('p'):
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.0, -0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // Unlike g, the tail of q curls right to x 0.7. That is past the 0.5 advance used
                // by DrawString, so it reaches under the following character.
                case ('q'):
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0.5));
                    pts.Add(new IwVector3d(0.4, -0.4));
                    pts.Add(new IwVector3d(0.5, -0.5));
                    pts.Add(new IwVector3d(0.6, -0.5));
                    pts.Add(new IwVector3d(0.7, -0.4));
                    pts.Add(new IwVector3d(0.7, -0.3));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('r'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.4));
                    pts.Add(new IwVector3d(0.1, 0.5));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.4));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('s'):
                    pts.Add(new IwVector3d(0.0, 0.05));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.05));
                    pts.Add(new IwVector3d(0.4, 0.2));
                    pts.Add(new IwVector3d(0.3, 0.25));
                    pts.Add(new IwVector3d(0.1, 0.25));
                    pts.Add(new IwVector3d(0.0, 0.3));
                    pts.Add(new IwVector3d(0.0, 0.45));
                    pts.Add(new IwVector3d(0.1, 0.5));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.45));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('t'):
                    pts.Add(new IwVector3d(0.2, 0.0));
                    pts.Add(new IwVector3d(0.2, 0.7));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // u and U each get a second short stroke from (0.4, 0.1) to (0.4, 0.0), which
                // extends the right stem down to the baseline.
                case ('u'):
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('v'):
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.2, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('w'):
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.2, 0.5));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('x'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('y'):
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    pts.Add(new IwVector3d(0.4, -0.4));
                    pts.Add(new IwVector3d(0.3, -0.5));
                    pts.Add(new IwVector3d(0.1, -0.5));
                    pts.Add(new IwVector3d(0.0, -0.4));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('z'):
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // A is one open path: up the left side, down the right, then back along the bar at
                // height 0.5.
                case ('A'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.2, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.1, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // B stacks two right-bulging loops from SemiCircleRight, at heights 0 and 0.5.
                // Each loop is drawn separately, with the list reset between them.
                case ('B'):
                    SemiCircleRight(new IwVector3d(0.0, 0.0), pts);
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    SemiCircleRight(new IwVector3d(0.0, 0.5), pts);
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('C'):
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('D'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // E and F trace the middle bar out to 0.3 and back to (0, 0.5), so the whole
                // letter can be drawn as a single polyline.
                case ('E'):
                    pts.Add(new IwVector3d(0.4, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('F'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('G'):
                    pts.Add(new IwVector3d(0.2, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('H'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.4, 0.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('I'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.2, 0.0));
                    pts.Add(new IwVector3d(0.2, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('J'):
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('K'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('L'):
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('M'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.2, 0.5));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('N'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('O'):
                    pts.Add(new IwVector3d(0.4, 0.9));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('P'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    SemiCircleRight(new IwVector3d(0.0, 0.5), pts);
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('Q'):
                    pts.Add(new IwVector3d(0.4, 0.9));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.3, 0.1));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // R is the P bowl plus a stem up to 0.5 and a leg from (0.2, 0.5) to (0.4, 0).
                // Each part is a separate stroke.
                case ('R'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.2, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    SemiCircleRight(new IwVector3d(0.0, 0.5), pts);
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('S'):
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.4, 0.4));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.1, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.6));
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('T'):
                    pts.Add(new IwVector3d(0.2, 0.0));
                    pts.Add(new IwVector3d(0.2, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('U'):
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('V'):
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.2, 0.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('W'):
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.2, 1.0));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('X'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('Y'):
                    pts.Add(new IwVector3d(0.2, 0.0));
                    pts.Add(new IwVector3d(0.2, 0.5));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.2, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('Z'):
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // The digit 0 uses the same outline as O, plus a diagonal from (0, 0) to (0.4,
                // 1.0) that tells the two apart.
                case ('0'):
                    pts.Add(new IwVector3d(0.4, 0.9));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('1'):
                    pts.Add(new IwVector3d(0.1, 0.9));
                    pts.Add(new IwVector3d(0.2, 1.0));
                    pts.Add(new IwVector3d(0.2, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('2'):
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('3'):
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    pts.Add(new IwVector3d(0.4, 0.6));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.4));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('4'):
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.2, 0.0));
                    pts.Add(new IwVector3d(0.2, 0.8));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('5'):
                    pts.Add(new IwVector3d(0.0, 0.0));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.4, 0.4));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('6'):
                    pts.Add(new IwVector3d(0.0, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.4, 0.4));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.1, 0.5));
                    pts.Add(new IwVector3d(0.0, 0.4));
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('7'):
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.0, 1.0));
                    pts.Add(new IwVector3d(0.4, 1.0));
                    pts.Add(new IwVector3d(0.0, 0.0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // 8 is one continuous path that starts and ends at the middle crossing, tracing
                // the upper loop and then the lower loop.
                case ('8'):
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.6));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.0, 0.6));
                    pts.Add(new IwVector3d(0.1, 0.5));
                    pts.Add(new IwVector3d(0.3, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.4));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.0, 0.4));
                    pts.Add(new IwVector3d(0.1, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ('9'):
                    pts.Add(new IwVector3d(0.0, 0.1));
                    pts.Add(new IwVector3d(0.1, 0.0));
                    pts.Add(new IwVector3d(0.3, 0.0));
                    pts.Add(new IwVector3d(0.4, 0.1));
                    pts.Add(new IwVector3d(0.4, 0.9));
                    pts.Add(new IwVector3d(0.3, 1.0));
                    pts.Add(new IwVector3d(0.1, 1.0));
                    pts.Add(new IwVector3d(0.0, 0.9));
                    pts.Add(new IwVector3d(0.0, 0.6));
                    pts.Add(new IwVector3d(0.1, 0.5));
                    pts.Add(new IwVector3d(0.4, 0.5));
                    DrawPartialCharacter(point, scale, pts);
                    break;
            }
        }

        /// <summary>
        /// Draws each character at a running origin that moves scale / 2 along local x, while
        /// glyphs are 0.4 * scale wide. Example: "12" with scale 10 puts '1' at x 0 and '2' at x 5,
        /// leaving 1 unit between glyphs. The offset is applied before the textPlacement transform,
        /// so the advance runs along the placement's own x direction.
        /// </summary>
        public void DrawString(string str, IwVector3d point, double scale)
        {
            IwVector3d pnt = point;
            foreach (char ch in str)
            {
                DrawCharacter(ch, pnt, scale);
                pnt += new IwVector3d(scale / 2, 0.0, 0.0);
            }
        }

        /// <summary>
        /// Draws the string from the origin of the given placement. Afterwards it installs a fresh
        /// placement built with false, the same way as the field's initial value; any placement set
        /// earlier through SetTextPlacement is not restored.
        /// </summary>
        public void DrawString(string str, IwAxis2Placement textPlace, double scale)
        {
            SetTextPlacement(textPlace);

            DrawString(str, IwVector3d.Zero, scale);
            IwAxis2Placement origPlace = new IwAxis2Placement(false);
            SetTextPlacement(origPlace);
        }

        /// <summary>
        /// Offers to scale the whole sketch by factor, but only when the sketch has exactly one
        /// distance dimension. Example: with zero or two such dimensions, no question is shown and
        /// nothing changes. With exactly one, the sketch is scaled only if the user answers yes.
        /// </summary>
        protected void PromptScaleSketch(double factor)
        {
            IwTArray<IwSketchDimension> dimensions = SketchExec.Sketch.GetDimensions();
            int i = 0;
            foreach (IwSketchDimension dim in dimensions)
            {
                // Only distance dimensions (lengths and radii) count as size dimensions. The
                // loop stops as soon as a second one is found, because only "exactly one" matters.
                if (dim.IsDistanceDimension())
                {
                    i++;
                    if (i > 1)
                        break;
                }
            }

            if (i == 1)
            {
                if (GlobalCore.UICallback.DisplayQuestionMessage("Do you want to scale the whole sketch?", "Yes"))
                    SketchExec.Sketch.ScaleByFactor(factor);
            }
        }

        /// <summary>
        /// The IsDisposed check makes repeated calls do nothing. On an explicit dispose, the
        /// current command is disposed first, and then the base class releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // Dispose managed resources.
                    m_currentCommand?.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    } // end class AbstractCreateDimensionCmdMode
} // end namespace
