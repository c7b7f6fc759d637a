/*
 * Sketch constraint modes driven by mouse picking share this base. It holds one constraint
 * command, exposes that command's edge and vertex ID lists, and turns cursor positions into picked
 * points snapped onto the sketch vertex or edge under the cursor. PickPointAndAdd adds a point
 * only when the list is empty and otherwise overwrites the last one, then highlights the
 * sub-objects the held points hit. Subclasses supply the pick filter and CalculateValue, and the
 * base SendPointCollectionCommand calls CalculateValue before sending. Accept marks the command
 * accepted, so EndMode clears it without treating the exit as a cancel; EndMode always points the
 * property grid back at the sketch being edited.
 */
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;

namespace Teltazo.AvaloniaUI
{
    public abstract class AbstractInteractiveCreateConstraintCmdMode : AbstractSubObjectPointCollectionCmdMode
    {
        public bool PropertyChangeNotificationTurnedOff;
        /// <summary>
        /// Owned command: disposed with this mode in Dispose, and replaced or cleared through
        /// CurrentCommand.
        /// </summary>
        private AbstractPointCollectionCreateConstraintCmd m_currentCommand = null;
        /// <summary>
        /// Set by Accept and cleared whenever a new command is assigned. EndMode reads it to decide
        /// whether the exit counts as a cancel.
        /// </summary>
        public bool CurrentCommandIsAccepted = false;

        protected AbstractInteractiveCreateConstraintCmdMode() : base()
        {

        }

        /// <summary>
        /// Disposes the held command only on an explicit dispose, and only once because of the
        /// IsDisposed guard. The base then releases its own state.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    this.m_currentCommand?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public override bool HasCommandFocusLocked()
        {
            return true;
        }
        public override bool IsStickyCommand()
        {
            return true;
        }
        /// <summary>
        /// Both ID lists are the command's own arrays, so edits here go straight into the command.
        /// Reading either one while CurrentCommand is null throws NullReferenceException.
        /// </summary>
        public IwTArray<System.Guid> EdgeIDs
        {
            get
            {
                return CurrentCommand.EdgeIDs;
            }
        }
        public IwTArray<System.Guid> VertexIDs
        {
            get
            {
                return CurrentCommand.VertIDs;
            }
        }
        /// <summary>
        /// Assigning a command resets the accepted flag, subscribes OnCommandPropChange to its
        /// PropertyChanged event and shows it in the property grid. Assigning null only drops the
        /// reference and leaves the grid as it was.
        /// </summary>
        public virtual AbstractPointCollectionCreateConstraintCmd CurrentCommand
        {
            get
            {
                return m_currentCommand;
            }
            set
            {
                if (value != null)
                {
                    this.CurrentCommandIsAccepted = false;
                    this.m_currentCommand = value;
                    this.m_currentCommand.PropertyChanged += OnCommandPropChange;
                    GlobalCore.UICallback.SetPropertyGridObject(this.CurrentCommand);
                }
                else
                {
                    this.m_currentCommand = value;
                }
            }
        }

        public abstract IwSubObjectFilterType SubObjectPickingFilter { get; }

        /// <summary>
        /// A vertex hit takes the vertex position and an edge hit takes the nearest curve point; a
        /// miss leaves the point unchanged. Sketch geometry lives in the sketch's local frame, so
        /// NodePlacement maps it to world space and its inverse maps the world hit back.
        /// </summary>
        public void SnapSelectedPointToGeometry(IwSelectedPoint selPnt)
        {
            if (selPnt.ObjectHit != null)
            {
                var vertexHit = selPnt.SubObjectHit as IwSketchVertex;
                if (vertexHit != null)
                {
                    selPnt.ClosestPointOnObject = this.SketchObject.NodePlacement.TransformPoint(vertexHit.Point);
                }
                else
                {
                    var edgeHit = selPnt.SubObjectHit as IwSketchEdge;
                    if (edgeHit != null)
                    {
                        // Pull the world hit into sketch space, find the curve parameter nearest
                        // to it, evaluate the curve there, and map the result back to world space.
                        var par = edgeHit.Curve.ClosestPoint(this.SketchObject.NodePlacement.Invert().TransformPoint(selPnt.ClosestPointOnObject));
                        IwVector3d ptClosest = new IwVector3d(); ;
                        edgeHit.Curve.EvaluatePoint(par, out ptClosest);
                        selPnt.ClosestPointOnObject = this.SketchObject.NodePlacement.TransformPoint(ptClosest);
                    }
                }
            }
        }
        /// <summary>
        /// Highlights every sub-object hit by a held point that implements IIdentifiable. Points
        /// with no sub-object hit are skipped.
        /// </summary>
        public void ShowObjectsInSelectedPointsAsUnderCursor()
        {
            IwTArray<IIdentifiable> hitObjects = new IwTArray<IIdentifiable>();
            foreach (IwSelectedPoint pnt in this.SelectedPoints)
            {
                if (pnt.SubObjectHit != null)
                {
                    IIdentifiable identifiedSubObjectHit = pnt.SubObjectHit as IIdentifiable;
                    if (identifiedSubObjectHit != null)
                        hitObjects.Add(identifiedSubObjectHit);
                }
            }
            // Old highlights are cleared first, so a sub-object the cursor has left stops showing
            // even when nothing new is hit.
            this.SketchObject.ClearSubObjectsUnderCursor(false, true);
            if (hitObjects.Size > 0)
            {
                this.SketchObject.SetSubObjectsUnderCursor(hitObjects);
            }
        }



        /// <summary>
        /// Hook for subclasses. It is subscribed to the command's PropertyChanged event each time a
        /// command is assigned.
        /// </summary>
        public virtual void OnCommandPropChange(object? sender, PropertyChangedEventArgs? propChangeArg)
        {
        }
        public override void MouseMove(object? sender, IwMouseData mData)
        {
            PickPointAndAdd(mData.X, mData.Y);

            // The preview runs only when exactly three points are held. PickPointAndAdd itself
            // adds just the first point and afterwards only overwrites it.
            if (SelectedPoints.Size == 3)
            {
                this.SkipDrawingLinesBetweenPoints = true;

                IwAxis2Placement plane = this.SketchExec.Sketch.SketchPlane;
                // The last picked point is in world space. The inverse of the sketch plane turns
                // it into plane coordinates for the command's Position.
                this.CurrentCommand.Position = plane.Invert().TransformPoint(this.SelectedPoints.LastElement.ClosestPointOnObject);

                this.CurrentCommand.UpdateCommandIfInvalid();

                // Graphics are marked valid, then geometry and graphics are invalidated, so the
                // sketch redraws with the new Position on the repaint below.
                this.SketchObject.Validate(ValidationTypes.None | ValidationTypes.AllGraphics);
                this.SketchObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics);
            }

            Global.RepaintAllViews();
        }
        /// <summary>
        /// The first call adds a point and later calls overwrite the last one, so moving the mouse
        /// replaces the hover point instead of collecting more.
        /// </summary>
        public IwSelectedPoint PickPointAndAdd(int screenX, int screenY)
        {
            PickingExecutive.Instance.PerformPickingAt(screenX, screenY);
            IwSelectionType selectionOption;
            selectionOption = IwSelectionType.ExistingObjects;
            Global.ClearSelectionHits();

            IwSelectedPoint selPoint = Selection.PickPoint(screenX, screenY, this.SubObjectPickingFilter, selectionOption, Global.ActiveViewport);
            SnapSelectedPointToGeometry(selPoint);
            if (this.SelectedPoints.Size == 0)
            {
                this.SelectedPoints.Add(selPoint);
            }
            else
            {
                this.SelectedPoints.LastElement = selPoint;
            }

            this.ShowObjectsInSelectedPointsAsUnderCursor();

            return selPoint;
        }

        /// <summary>
        /// Only the right button does anything beyond recording the press: it leaves the mode. Left
        /// clicks are handled in the subclasses' MouseUp.
        /// </summary>
        public override void MouseDown(object? sender, IwMouseData mData)
        {
            this.MouseIsDown = true;
            if (mData.RightButton)
            {
                // Cancel if the right button is pressed.
                Global.CommandModeController.PopCommandMode(cancelCurrentMode: false);
                return;
            }
        }
        protected bool CheckAcceptedCurveType(IwSketchEdge edge)
        {
            return true;
        }


        /// <summary>
        /// With points held, this clears them, returns to first-point state and redraws. Otherwise
        /// it only repaints.
        /// </summary>
        public override void Accept()
        {
            this.CurrentCommandIsAccepted = true;
            if (this.SelectedPoints.Size > 0)
            {
                this.SelectedPoints.ReSet();
                this.FirstPoint = true;
                this.SketchObject.Invalidate(ValidationTypes.None | ValidationTypes.AllGraphics);
                Global.RepaintAllViews();
            }
            else
            {
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// CalculateValue runs first so the subclass can fill in the command before Send. This
        /// version keeps the mode active and keeps the command.
        /// </summary>
        public override IwStatus SendPointCollectionCommand()
        {
            CalculateValue();
            this.CurrentCommand.Send();
            SketchExec.Invalidate(ValidationTypes.None | ValidationTypes.AllGraphics);
            this.SketchObject.Invalidate(ValidationTypes.None | ValidationTypes.AllGraphics);
            Global.RepaintAllViews();
            this.MouseIsDown = false;
            return IwStatus.Success;
        }
        /// <summary>
        /// The base version creates no command. It only caches the world size of one screen pixel
        /// at the origin.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            this.dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
        }
        public abstract void CalculateValue();

        /// <summary>
        /// An accepted command is dropped before the base runs, and the exit is forced to a
        /// non-cancel. An unaccepted command is dropped after the base has ended the mode, so
        /// CurrentCommand is null afterwards in both cases.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            if (this.CurrentCommandIsAccepted)
            {
                CurrentCommand = null;
                cancelCommand = false;
            }
            Global.GetSelectionCmdMode().ExternalAddToSelectionOption = false;
            base.EndMode(cancelCommand);
            GlobalCore.UICallback.SetPropertyGridObject(GlobalCore.UICallback.GetEditingObject() as VPGASketchObject);
            if (CurrentCommand != null)
            {
                CurrentCommand = null;
            }
            this.SelectedPoints.ReSet();
        }
    }
}
