using System.Linq;
using System.ComponentModel;
using System.Xml.Linq;
using System.Linq.Expressions;


using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// A topLevel mode for transforming the selected objects
    /// </summary>
    public class TransformObjectsCmdMode : AbstractTopLevelCommandMode
    {
         
        /// <summary>
        /// Shared by every instance, so creating or ending one transform mode disposes the gizmo
        /// that any other instance holds.
        /// </summary>
        public static TransformGizmo TransGizmo { get; set; }

        private GizmoOrientation m_orientation;
        public GizmoOrientation Orientation
        {
            get
            {
                return m_orientation;
            }

            set
            {
                // Changing the orientation rebuilds the gizmo, so the setter works only while
                // MoveScaleRotate is set and a viewport is active.
                m_orientation = value;
                ClearTransformGizmo();
                SetTransformGizmo();
            }
        }


        // make the gizmo stay with the world
        private void OrientGizmoToWorld(Gizmo gizmo)
        {
            // base x,y on the world x,y
            gizmo.LocalPlacement = new IwAxis2Placement(gizmo.LocalPlacement.Origin, IwVector3d.UnitX, IwVector3d.UnitY);
        }

        // make the gizmo stay with the screen
        private void OrientGizmoToScreen(Gizmo gizmo)
        {
            // base x,y on the screen x,y    
            IwAxis2Placement screenPlacement = Global.ActiveViewport.CreateScreenSpacePlacement(0, 0);

            // place the gizmo to have its x and y directions parallel to the screen, but keep its origin where it is
            gizmo.LocalPlacement = new IwAxis2Placement(gizmo.LocalPlacement.Origin, screenPlacement.XAxis, screenPlacement.YAxis);
        }

        /// <summary>
        /// Create a transform gizmo, and set it up to operate on all selected geometry
        /// </summary>
        private void SetTransformGizmo()
        {
            // Any previous gizmo is disposed first so its begin and end handlers no longer fire
            // into this mode.
            if (TransGizmo != null)
            {
                TransGizmo.Dispose();
                TransGizmo = null;
            }

            // The gizmo origin is the center of the current selection box, captured before the
            // gizmo exists.
            SavedCenterOfRotation = GetCenterOfRotation();
            IwAxis2Placement localPlacement = new IwAxis2Placement(SavedCenterOfRotation, IwVector3d.UnitX, IwVector3d.UnitY);

            //Set up the translate gizmo to effect the translation commands
            TransGizmo = new TransformGizmo("ObjectGizmo", Global.OpenContext.GizmoObjContainer,
                                            MoveScaleRotate, this,
                                            UpdateTransformGizmo);
            // Begin and end are subscribed before the placement is set, so the handlers are in
            // place for the first drag.
            TransGizmo.GizmoOnBeginEvent += BeginTransformEvent;
            TransGizmo.GizmoOnEndEvent += EndTransformEvent;
            TransGizmo.LocalPlacement = localPlacement;
            TransGizmo.NodePlacement = new IwAxis2Placement(false);
            // Only uniform scale is offered; UpdateTransformGizmo reads Scale.x alone for the
            // scale handle.
            TransGizmo.ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.SuppressNonUniformScale;


            // make the transform gizmo face the user
            if (Orientation == GizmoOrientation.World)
            {
                OrientGizmoToWorld(TransGizmo);

                // Only the view direction V from the screen-origin ray is used; the ray origin P
                // is discarded.
                Global.ActiveViewport.CreateWorldSpaceRay64(0, 0, out var P, out var V);
                TransGizmo.SetOptimalViewingOrientation(V);
            }
            else if (Orientation == GizmoOrientation.Screen)
            {
                OrientGizmoToScreen(TransGizmo);
            }
            else
            {
                // Any orientation other than World or Screen only turns the gizmo toward the view
                // direction and keeps the axis-aligned placement set above.
                Global.ActiveViewport.CreateWorldSpaceRay64(0, 0, out var P, out var V);  //doesnt work with badly scaled objects
                TransGizmo.SetOptimalViewingOrientation(V);
            }
        }

        private void SetTransformGizmoValues()
        {
            // Axes are reset to the default placement and only the origin follows the selection
            // center, so a world or screen orientation set earlier is not kept after an update.
            IwAxis2Placement localPlacement = new IwAxis2Placement(false);
            localPlacement.Translate(SavedCenterOfRotation);
            TransGizmo.LocalPlacement = localPlacement;
        }

        public IwVector3d SavedCenterOfRotation = new IwVector3d(0, 0, 0);

        public double beginTransformScale = 1.0;


        /// <summary>
        /// The scale is recorded at drag start because scale drags multiply this base value rather
        /// than accumulate per event.
        /// </summary>
        public override void BeginTransformEvent(Gizmo gizmo, int x, int y)
        {       
            SavedCenterOfRotation = GetCenterOfRotation();  
            // For example, a base of 2.0 and a drag factor of 1.5 give a scale of 3.0, no matter
            // how many move events led there.
            beginTransformScale = MoveScaleRotate.Scale;

            if (TransGizmo != null)
                TransGizmo.AngleLockDivide = MoveScaleRotate.SnapAngle;

            // The snap angle from the command sets the lock step and the 5.0 tolerance sets how
            // close the handle must come to a step to lock.
            if (TransGizmo != null)
                TransGizmo.AngleLockTolerance = 5.0;

            if (TransGizmo != null)
                TransGizmo.NeedsUpdate = true;
        }

        /// <summary>
        /// After a drag the center is read again so the gizmo sits at the moved selection.
        /// </summary>
        public override void EndTransformEvent(Gizmo gizmo)
        {
            SavedCenterOfRotation = GetCenterOfRotation();
            SetTransformGizmoValues();
        }


        private void ClearTransformGizmo()
        {
            if (TransGizmo != null)
            {
                TransGizmo.Dispose();
                TransGizmo = null;
            }
        }

        /// <summary>
        /// Remember the mouse position for the text drawn near the cursor
        /// </summary>
        public override void MouseMoveTopLevel(object sender, IwMouseData e)
        {
            // Position is not recorded while mouse moves are disabled, so the cursor text stays
            // where it was.
            if (Global.MouseMoveDisabled)
                return;

            LastMouseX = e.X;
            LastMouseY = e.Y;
            base.MouseMoveTopLevel(sender, e);
        }

        /// <summary>
        /// Apply the dragging of the gizmo to the transformation command
        /// </summary>
        public void UpdateTransformGizmo(object node, TransformGizmo gizmo, bool executeTransform)
        {
            // Callbacks from a gizmo other than the current static one are ignored, such as one
            // that was replaced.
            if (gizmo != TransGizmo || gizmo == null)
                return;

            // Selection flags 7, 8 and 9 are the rotation handles and 16 is uniform scale; any
            // other flag is treated as translation.
            if (gizmo.SelectionFlags[7])
            {
                // rotation around x
                MoveScaleRotate.XRotate += gizmo.deltaAngle;
                NotifyPropertyChanged(nameof(XRotate));
            }
            else if (gizmo.SelectionFlags[8])
            {
                // rotation around y
                MoveScaleRotate.YRotate += gizmo.deltaAngle;
                NotifyPropertyChanged(nameof(YRotate));
            }
            else if (gizmo.SelectionFlags[9])
            {
                // rotation around z
                MoveScaleRotate.ZRotate += gizmo.deltaAngle;
                NotifyPropertyChanged(nameof(ZRotate));
            }
            else if (gizmo.SelectionFlags[16])
            {
                // uniform scale relative to the scale at the start of the drag
                MoveScaleRotate.Scale = beginTransformScale * gizmo.DeltaLocalPlacement.Scale.x;
                NotifyPropertyChanged(nameof(Scale));
            }
            else
            {
                // translation
                MoveScaleRotate.XMove = new Distance(gizmo.DeltaLocalPlacement.Origin.x + MoveScaleRotate.XMove.DistanceInUnits);
                MoveScaleRotate.YMove = new Distance(gizmo.DeltaLocalPlacement.Origin.y + MoveScaleRotate.YMove.DistanceInUnits);
                MoveScaleRotate.ZMove = new Distance(gizmo.DeltaLocalPlacement.Origin.z + MoveScaleRotate.ZMove.DistanceInUnits);
                NotifyPropertyChanged(nameof(XMove));
                NotifyPropertyChanged(nameof(YMove));
                NotifyPropertyChanged(nameof(ZMove));
            }

            // The command is recomputed on every drag event so the preview follows the mouse.
            UpdateMyCommandByForce();

            // keep the gizmo facing the user
            Global.ActiveViewport.CreateWorldSpaceRay64(0, 0, out var P, out var V);
            gizmo.SetOptimalViewingOrientation(V);
        }

        /// <summary>
        /// save the mouse position
        /// </summary>
        public int LastMouseX = 0, LastMouseY = 0;

        /// <summary>
        /// Set up and run the command
        /// </summary>
        /// <param name="selectedObjects">The objects to be modified</param>
        /// <param name="optExistingCutterCommand">Pass the existing move command if we are editing it
        /// Set this to null to run a new operation</param></param>
        public TransformObjectsCmdMode(IwTArray<AbsGeometricObject> selectedObjects, MoveScaleRotateCmd optExistingCutterCommand) : base(null)
        {


            // A null command means a new operation; non-null means an existing command is being
            // edited.
            MoveScaleRotate = optExistingCutterCommand;

            PreviewCommand = true;
            
            if (MoveScaleRotate == null)
            {
                // If the cut operation is null, this is the first time we've entered this mode without reentering
                MoveScaleRotate = new MoveScaleRotateCmd(Global.OpenContext.GraphicObjContainer, selectedObjects);

                // defaults
                Scale = 1;
                // Assigning through the properties pushes the defaults into the new command and
                // recomputes it.
                XMove = new Distance(DistanceUnits.Millimeters, 0);
                YMove = new Distance(DistanceUnits.Millimeters, 0);
                ZMove = new Distance(DistanceUnits.Millimeters, 0);

                XRotate = 0;
                YRotate = 0;
                ZRotate = 0;
            }
            else
            {
                // When editing, the inputs are selected first so that later selection-box calls
                // cover them.
                SelectInputObjects();

                // otherwise we are editing an existing command
                Scale = MoveScaleRotate.Scale;
                XMove = MoveScaleRotate.XMove;
                YMove = MoveScaleRotate.YMove;
                ZMove = MoveScaleRotate.ZMove;
                XRotate = MoveScaleRotate.XRotate;
                YRotate = MoveScaleRotate.YRotate;
                ZRotate = MoveScaleRotate.ZRotate;

                // StartEditing is paired with AcceptEditing or CancelEditing in EndMode.
                MoveScaleRotate.StartEditing();
            }



            // Inputs become unselectable while the mode runs, which empties the selection box.
            SetInputObjectsSelection(false);

            // this will compute a fresh selection box, which will now be empty because we changed which objects are selected
            Global.OpenContext.ObjectExec.ComputeSelectionBox(out var box);
        }

        /// <summary>
        /// Update the command 
        /// </summary>
        public override void UpdateMyCommandByForce()
        {
            //Force the command to compute immediatly
            if (PreviewCommand)
            {

                // The command is sent before the center is read, so the gizmo moves to the center
                // of the selection as the send left it.
                MoveScaleRotate.Send();
                SavedCenterOfRotation = GetCenterOfRotation();
                IwAxis2Placement localPlacement = new IwAxis2Placement(SavedCenterOfRotation, IwVector3d.UnitX, IwVector3d.UnitY);

                SetTransformGizmoValues();
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// render the selection box
        /// </summary>
        private IwExtent3d selectionBox;
        /// <summary>
        /// The selection box is recomputed on every frame so it follows the previewed transform.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            // we don't want to render when a different viewport is active
            if (viewport != Global.ActiveViewport)
                return;

            Global.OpenContext.ObjectExec.ComputeSelectionBox(out selectionBox);

            DrawExtent3d(selectionBox, viewport);

            // write the dimensions near the cursor,
            if (CommandWithParameters.InfoDisplayNearCursor != null)
            {
                // Text is offset 30 and 25 pixels from the last mouse position so it does not sit
                // under the cursor.
                Viewport.DrawStringOnScreen(CommandWithParameters.InfoDisplayNearCursor,
                                     30 + LastMouseX, 25 + LastMouseY, Global.PlatformSettings.TextColor, 16);
            }
        }

        /// <summary>
        /// set vars before mode gets turned off
        /// </summary>
        public override void PauseMode()
        {
            IwAssert.Message("Pause Mode");
        }

        /// <summary>
        /// Called when the command mode begins
        /// </summary>
        public override void BeginMode()
        {
            PreviewCommand = true;
            // The constructor always sets a command, so a null here means the mode was started in
            // a wrong state.
            if (MoveScaleRotate == null)
                IwAssert.Fails();
            GlobalCore.UICallback.SetPropertyGridObject(this);
            SetTransformGizmo();

            Global.RepaintAllViews();
        }

        /// <summary>
        /// The cut command checks the cutingObject for preview
        /// </summary>
        public void PreviewBrepBooleanOn()
        {
            // send the cut command if previewing
            MoveScaleRotate.Send();
            Global.RepaintAllViews();
        }


        /// <summary>
        /// The cut command checks the cutingObject for preview
        /// </summary>
        public void PreviewBrepBooleanOff()
        {
            MoveScaleRotate.SetPreview(false);
        }

        /// <summary>
        /// Called when the command mode is ended
        /// </summary>
        /// <param name="cancelCommand">Set to true to rollback and cancel the current command</param>
        public override void EndMode(bool cancelCommand = false)
        {

            GlobalCore.UICallback.SetPropertyGridObject(null);

            // TransGizmo is dereferenced without a check, so EndMode assumes BeginMode has created
            // the gizmo.
            TransGizmo.Dispose();

            if (cancelCommand)
            {
                // Editing an existing command restores it by cancelling and rolling forward, while
                // a new command is rolled back and removed.
                if (MoveScaleRotate.AreEditingExistingCommand)
                {
                    // Cancel it
                    MoveScaleRotate.CancelEditing();
                    MoveScaleRotate.RollForward();
                }
                else
                {
                    // the cut didnt work because rollback works only for newly created node
                    MoveScaleRotate.RollBack();
                    // After a rollback the original inputs are selected again so the user's
                    // selection is restored.
                    Global.OpenContext.ObjectExec.ClearSelection();

                    // select the input objects again
                    foreach (var graphic in MoveScaleRotate.Inputs)
                    {
                        Global.OpenContext.ObjectExec.Select(graphic, SelectAction.AddToSelectionList);
                    }

                    MoveScaleRotate.Dispose();
                }
            }
            else
            {

                // Without preview the command has not been sent yet, so it is computed once here
                // before acceptance.
                if (!PreviewCommand)
                {
                    // make sure the boolean cut is up to date before we do anyhting with it
                    MoveScaleRotate.Send();
                }

                // and make sure eveything recomputes
                MoveScaleRotate.NotifyForward(Notification.InvalidateAll);
                // AcceptEditing comes after NotifyForward so that downstream nodes are recomputed
                // before the edit is committed.
                MoveScaleRotate.AcceptEditing();

                // set the input objects to be selectable and visible again
                // This now shows the newly created Box object and cutting tool.
                SetInputObjectsSelection(true);

                // With AddToHistory false the result stays applied, but the command node itself is
                // disposed.
                if (!AddToHistory)
                {
                    //Dispose of the command without saving it to the graph
                    MoveScaleRotate.Dispose();
                }
            }
            Global.RepaintAllViews();
        }

        public override string ToString()
        {
            return "Move Scale Rotate Command Mode";
        }

        /// <summary>
        /// Implement INotifyPropertyChanged so WPF can bind to these values
        /// </summary>
        public double Scale
        {
            get
            {
                return MoveScaleRotate.Scale;
            }
            set
            {
                // Unchanged values are skipped so bindings do not cause recompute and notify
                // loops.
                if (value != MoveScaleRotate.Scale)
                {
                    MoveScaleRotate.Scale = value;
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged(nameof(Scale));
                }
            }
        }
        /// <summary>
        /// Implemente INotifyPropertyChanged so WPF can bind to these values 
        /// </summary>
        public Distance XMove
        {
            get
            {
                return MoveScaleRotate.XMove;
            }

            set
            {
                // Only DistanceInUnits is compared, so a change of unit with the same number is
                // ignored.
                if (value.DistanceInUnits != MoveScaleRotate.XMove.DistanceInUnits)
                {
                    MoveScaleRotate.XMove = value;
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged(nameof(XMove));
                }
            }
        }

        /// <summary>
        /// Implemente INotifyPropertyChanged so WPF can bind to these values 
        /// </summary>
        public Distance YMove
        {
            get
            {
                return MoveScaleRotate.YMove;
            }

            set
            {
                if (value.DistanceInUnits != MoveScaleRotate.YMove.DistanceInUnits)
                {
                    MoveScaleRotate.YMove = value;
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged(nameof(YMove));
                }
            }
        }
        /// <summary>
        /// Implemente INotifyPropertyChanged so WPF can bind to these values 
        /// </summary>
        public Distance ZMove
        {
            get
            {
                return MoveScaleRotate.ZMove;
            }

            set
            {
                if (value.DistanceInUnits != MoveScaleRotate.ZMove.DistanceInUnits)
                {
                    MoveScaleRotate.ZMove = value;
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged(nameof(ZMove));
                }
            }
        }

        /// <summary>
        /// Implemente INotifyPropertyChanged so WPF can bind to these values 
        /// </summary>
        public double XRotate
        {
            get
            {
                // The getter snaps and truncates for display, while the setter compares against
                // the raw stored angle.
                return IwMath.SnapAndTruncate(MoveScaleRotate.XRotate);
            }

            set
            {
                if (value != MoveScaleRotate.XRotate)
                {
                    MoveScaleRotate.XRotate = value;
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged(nameof(XRotate));
                }
            }
        }

        /// <summary>
        /// Implemente INotifyPropertyChanged so WPF can bind to these values 
        /// </summary>
        public double YRotate
        {
            get
            {
                return IwMath.SnapAndTruncate(MoveScaleRotate.YRotate);
            }

            set
            {
                if (value != MoveScaleRotate.YRotate)
                {
                    MoveScaleRotate.YRotate = value;
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged(nameof(YRotate));
                }
            }
        }

        /// <summary>
        /// Implemente INotifyPropertyChanged so WPF can bind to these values 
        /// </summary>
        public double ZRotate
        {
            get
            {
                return IwMath.SnapAndTruncate(MoveScaleRotate.ZRotate);
            }

            set
            {
                if (value != MoveScaleRotate.ZRotate)
                {
                    MoveScaleRotate.ZRotate = value;
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged(nameof(ZRotate));
                }
            }
        }


        /// <summary>
        /// Implemente INotifyPropertyChanged so WPF can bind to these values 
        /// </summary>
        public double SnapAngle
        {
            get
            {
                return MoveScaleRotate.SnapAngle;
            }

            set
            {
                if (value != MoveScaleRotate.SnapAngle)
                {
                    MoveScaleRotate.SnapAngle = value;
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged(nameof(SnapAngle));
                }
            }
        }


        private IwUnits m_startUnits = IwUnits.NoUnitsSpecified;
        public IwUnits StartUnits
        {
            get
            {
                return m_startUnits;
            }
            set
            {

                // Setting the same unit again does not reset the scale.
                if (value != m_startUnits)
                {
                    m_startUnits = value;

                    UpdateUnitsAndScale();
                }
            }
        }
        
        public bool AddToHistory { get; set; }

        /// <summary>
        /// Property that allows user to scale objects from mm to inches, etc...
        /// </summary>
        private IwUnits m_endUnits = IwUnits.NoUnitsSpecified;
        public IwUnits EndUnits
        {
            get
            {
                return m_endUnits;
            }
            set
            {
                if (value != m_endUnits)
                {
                    m_endUnits = value;

                    // Changing either unit replaces any scale typed by hand.
                    UpdateUnitsAndScale();
                }
            }
        }


        private void UpdateUnitsAndScale()
        {
            // While either unit is Unknown the scale goes back to 1.
            if (m_startUnits != IwUnits.NoUnitsSpecified && m_endUnits != IwUnits.NoUnitsSpecified)
            {
                // convert to meters
                double start = Global.GetUnitInMeters(m_startUnits);
                double end = Global.GetUnitInMeters(m_endUnits);

                // set the scale
                Scale = start / end;
            }
            else
            {
                Scale = 1;
            }
        }


        /// <summary>
        /// The transformation command
        /// </summary>
        public MoveScaleRotateCmd MoveScaleRotate { get { return CurrentCommand as MoveScaleRotateCmd; } 
                                                    // The getter returns null if CurrentCommand is not a
                                                    // MoveScaleRotateCmd.
                                                    set {  CurrentCommand = value;}             }


        /// <summary>
        /// Returns the center of the current selection box, so the result depends on what is
        /// selected when it is called.
        /// </summary>
        public IwVector3d GetCenterOfRotation()
        {
            IwExtent3d box;
            Global.OpenContext.ObjectExec.ComputeSelectionBox(out box);
            return box.Center();
        }
    }
}
