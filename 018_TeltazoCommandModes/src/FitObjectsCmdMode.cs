/*
 * Runs an interactive session that places, scales and rotates the selected geometric objects. The
 * mode wraps a FitObjectsCmd, stored as the base CurrentCommand, and exposes its scale, move,
 * clearance and rotation values as properties for the property grid. Changes reach the command
 * through UpdateMyCommandByForce, which, while previewing, resends it with a placement around the
 * saved center of rotation. BeginMode records that center and shows the build volume, and EndMode
 * either undoes or accepts the command. Three nested ICommand classes compute moves and a fitting
 * scale against the build volume by writing the mode's own properties.
 */
using Teltazo.SolidsSharp.Core;
using System.Windows.Input;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    public class FitObjectsCmdMode : AbstractTopLevelCommandMode
    {
        /// <summary>
        /// Set only in BeginMode, to the center of the selection box, and used as the placement
        /// origin in UpdateMyCommandByForce; before BeginMode it holds its default value.
        /// </summary>
        IwVector3d m_savedCenterOfRotation;
        DropGroupToFloorCommand m_dropGroupToFloor;
        MoveToBuildVolumeCommand m_moveToBuildVolume;
        FitToBuildVolumeCommand m_fitToBuildVolume;
        /// <summary>
        /// Overwritten on every Render of the active viewport; the nested commands compute their
        /// own local boxes instead.
        /// </summary>
        IwExtent3d selectionBox;

        /// <summary>
        /// A null optExistingCommand starts a new command with neutral values: scale 1, zero moves,
        /// clearance and rotations, and ExtraScale 100 percent, stored as 1.0. Otherwise the
        /// existing command's inputs are selected and it enters editing. Both paths end by calling
        /// SetInputObjectsSelection(false).
        /// </summary>
        public FitObjectsCmdMode(IwTArray<AbsGeometricObject> selectedObjects, FitObjectsCmd optExistingCommand)
          : base(null)
        {
            // Assigning FitObjects sets the base CurrentCommand; every later access reads it back
            // through the cast in the FitObjects getter.
            FitObjects = optExistingCommand;
            PreviewCommand = true; // Start by previewing preview.
            if (FitObjects == null) // Then new command
            {
              FitObjects = new FitObjectsCmd(Global.OpenContext.GraphicObjContainer, selectedObjects);
              Scale = 1.0;
              XMove = new Distance(DistanceUnits.Millimeters, 0.0);
              YMove = new Distance(DistanceUnits.Millimeters, 0.0);
              ZMove = new Distance(DistanceUnits.Millimeters, 0.0);
              ZClearance = new Distance(DistanceUnits.Millimeters, 0.0);
              XRotate = 0.0;
              YRotate = 0.0;
              ZRotate = 0.0;
              ExtraScale = 100.0;
            }
            else  // editing object
            {
                SelectInputObjects();
                FitObjects.StartEditing();
            }
            SetInputObjectsSelection(false);
        }

        private ModelOrientationType m_objectOrientation = ModelOrientationType.ZAxisUp;
        /// <summary>
        /// Each orientation maps to fixed Euler angles in degrees, for example XAxisUp gives a Y
        /// rotation of 90 and YAxisDown an X rotation of -90. The XRotate and YRotate setters do
        /// not refresh, so the explicit UpdateMyCommandByForce after the switch is what resends the
        /// command. Setting the current orientation again does nothing, even if the rotations were
        /// edited since.
        /// </summary>
        public ModelOrientationType ObjectOrientation {
            get { return m_objectOrientation; }
            set
            {
                if (value != m_objectOrientation)
                {
                    m_objectOrientation = value;

                    switch (m_objectOrientation)
                    {
                        case ModelOrientationType.ZAxisUp:
                            XRotate = 0;
                            YRotate = 0;
                            ZRotate = 0;
                            break;
                        case ModelOrientationType.XAxisUp:
                            XRotate = 0;
                            YRotate = 90;
                            ZRotate = 0;
                            break;
                        case ModelOrientationType.YAxisUp:
                            XRotate = 90;
                            YRotate = 0;
                            ZRotate = 0;
                            break;
                        case ModelOrientationType.ZAxisDown:
                            XRotate = 180;
                            YRotate = 0;
                            ZRotate = 0;
                            break;
                        case ModelOrientationType.XAxisDown:
                            XRotate = 0;
                            YRotate = -90;
                            ZRotate = 0;
                            break;
                        case ModelOrientationType.YAxisDown:
                            XRotate = -90;
                            YRotate = 0;
                            ZRotate = 0;
                            break;
                    }
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged("ObjectOrientation");
                }
            }
        }

        /// <summary>
        /// Stores the value without refreshing or notifying; callers such as FitToBuildVolume call
        /// UpdateMyCommandByForce themselves.
        /// </summary>
        public double Scale {
            get { return FitObjects.Scale; }
            set
            {
                if (value != FitObjects.Scale)
                {
                    FitObjects.Scale = value;
                }
            }
        }

        /// <summary>
        /// Exposed as a percent: a stored factor of 1.5 reads as 150. The setter compares against
        /// this percent getter and divides by 100 when storing.
        /// </summary>
        public double ExtraScale {
            get { return FitObjects.ExtraScale * 100; }
            set
            {
                if (value != ExtraScale)
                {
                    FitObjects.ExtraScale = value / 100;
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged("ExtraScale");
                }
            }
        }

        /// <summary>
        /// Only DistanceInUnits is compared, so a value with the same number in a different unit is
        /// ignored. Like YMove and ZMove, this setter does not refresh or notify.
        /// </summary>
        public Distance XMove {
            get
            {
                return FitObjects.XMove;
            }
            set
            {
                if (value.DistanceInUnits != FitObjects.XMove.DistanceInUnits)
                {
                    FitObjects.XMove = value;
                }
            }
        }

        public Distance YMove {
            get
            {
                return FitObjects.YMove;
            }
            set
            {
                if (value.DistanceInUnits != FitObjects.YMove.DistanceInUnits)
                {
                    FitObjects.YMove = value;
                }
            }
        }

        public Distance ZMove {
            get
            {
                return FitObjects.ZMove;
            }
            set
            {
                if (value.DistanceInUnits != FitObjects.ZMove.DistanceInUnits)
                {
                    FitObjects.ZMove = value;
                }
            }
        }

        /// <summary>
        /// Unlike the move setters, a change here resends the command and notifies the property
        /// grid.
        /// </summary>
        public Distance ZClearance {
            get
            {
                return FitObjects.ZClearance;
            }
            set
            {
                if (value.DistanceInUnits != FitObjects.ZClearance.DistanceInUnits)
                {
                    FitObjects.ZClearance = value;
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged("ZClearance");
                }
            }
        }

        /// <summary>
        /// Store only; the refresh comes from ObjectOrientation or from a caller.
        /// </summary>
        public double XRotate {
            get { return FitObjects.XRotate; }
            set
            {
                if (value != FitObjects.XRotate)
                {
                    FitObjects.XRotate = value;
                }
            }
        }

        public double YRotate {
            get { return FitObjects.YRotate; }
            set
            {
                if (value != FitObjects.YRotate)
                {
                    FitObjects.YRotate = value;
                }
            }
        }

        /// <summary>
        /// Of the three rotations, only Z refreshes and notifies on its own.
        /// </summary>
        public double ZRotate {
            get { return FitObjects.ZRotate; }
            set
            {
                if (value != FitObjects.ZRotate)
                {
                    FitObjects.ZRotate = value;
                    UpdateMyCommandByForce();
                    NotifyPropertyChanged("ZRotate");
                }
            }
        }

        /// <summary>
        /// Returns null whenever CurrentCommand is not a FitObjectsCmd.
        /// </summary>
        public FitObjectsCmd FitObjects {
            get { return CurrentCommand as FitObjectsCmd; }
            set { CurrentCommand = value; }
        }

        public IwVector3d GetCenterOfRotation()
        {
            return m_savedCenterOfRotation;
        }

        /// <summary>
        /// While previewing, rebuilds the placement from the saved center with world X and Y axes
        /// and sends the command; the views are repainted whether or not it is previewing.
        /// </summary>
        public override void UpdateMyCommandByForce()
        {
            if (PreviewCommand)
            {
                FitObjects.CurrentPlacement = new IwAxis2Placement(GetCenterOfRotation(), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
                FitObjects.Send();
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Only the active viewport draws the selection box, which is recomputed each frame so the
        /// outline follows the previewed result.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                Global.OpenContext.ObjectExec.ComputeSelectionBox(out selectionBox);
                DrawExtent3d(selectionBox, viewport);
                var modeNameToDisplay = Global.PlatformSettings.DisplayCommandModeName;
            }
        }

        /// <summary>
        /// Each command is created lazily, once per mode instance, so every binding shares the same
        /// object.
        /// </summary>
        public DropGroupToFloorCommand       DropGroupToFloor    { get { if (m_dropGroupToFloor    == null) m_dropGroupToFloor    = new DropGroupToFloorCommand(this);    return m_dropGroupToFloor;} }
        public MoveToBuildVolumeCommand      MoveToBuildVolume   { get { if (m_moveToBuildVolume   == null) m_moveToBuildVolume   = new MoveToBuildVolumeCommand(this);   return m_moveToBuildVolume;} }
        public FitToBuildVolumeCommand       FitToBuildVolume    { get { if (m_fitToBuildVolume    == null) m_fitToBuildVolume    = new FitToBuildVolumeCommand(this);    return m_fitToBuildVolume;} }

        /// <summary>
        /// Moves the selection along Z only, so that the center of its low-z face lands at the
        /// build volume's low-z level plus the clearance.
        /// </summary>
        public class DropGroupToFloorCommand : ICommand
        {
            FitObjectsCmdMode m_cmdMode;
            public DropGroupToFloorCommand(FitObjectsCmdMode command)
            {
                m_cmdMode = command;
            }

            public bool CanExecute(object parameter)
            {
                return true;           
            }

            public event System.EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public void Execute(object parameter)
            {
                // Resets the scale center to the origin before measuring.
                m_cmdMode.FitObjects.ScaleCenter = new IwVector3d(0, 0, 0);
                IwExtent3d selectionBox = new IwExtent3d();
                Global.OpenContext.ObjectExec.ComputeSelectionBox(out selectionBox);

                IwExtent3d renderingWorkArea = Global.OpenContext.BuildVolume;
                // The parameters (0.5, 0.5, 0) pick the center of the box's bottom face. For
                // example, with the box bottom at z 12, the volume bottom at 0, ZMove at 5 and a
                // clearance of 2, newZ becomes 5 - 12 + 2 = -5.
                IwVector3d currentMidpoint = selectionBox.Evaluate(0.5, 0.5, 0.0);
                IwVector3d buildVolumeMidpoint = renderingWorkArea.Evaluate(0.5, 0.5, 0.0) - currentMidpoint;
                // The existing ZMove is added in because the selection box already reflects it, so
                // the difference alone is a relative correction.
                double newZ = m_cmdMode.ZMove.DistanceInUnits + buildVolumeMidpoint.z;
                newZ += m_cmdMode.ZClearance.DistanceInUnits;
                m_cmdMode.ZMove = new Distance(newZ);

                //Redisplay
                m_cmdMode.UpdateMyCommandByForce();
                Global.ActiveViewport.Zoom(true);
            }
        };

        /// <summary>
        /// The same bottom-center alignment as DropGroupToFloorCommand, but applied in X and Y as
        /// well, which centers the selection horizontally in the build volume.
        /// </summary>
        public class MoveToBuildVolumeCommand : ICommand
        {
            FitObjectsCmdMode m_cmdMode;
            public MoveToBuildVolumeCommand(FitObjectsCmdMode command)
            {
                m_cmdMode = command;
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event System.EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public void Execute(object parameter)
            {
                m_cmdMode.FitObjects.ScaleCenter = new IwVector3d(0, 0, 0);
                IwExtent3d selectionBox = new IwExtent3d();
                Global.OpenContext.ObjectExec.ComputeSelectionBox(out selectionBox);

                IwExtent3d renderingWorkArea = Global.OpenContext.BuildVolume;
                IwVector3d currentMidpoint = selectionBox.Evaluate(0.5, 0.5, 0.0);
                IwVector3d buildVolumeMidpoint = renderingWorkArea.Evaluate(0.5, 0.5, 0.0) - currentMidpoint;
                double newX = m_cmdMode.XMove.DistanceInUnits + buildVolumeMidpoint.x;
                double newY = m_cmdMode.YMove.DistanceInUnits + buildVolumeMidpoint.y;
                double newZ = m_cmdMode.ZMove.DistanceInUnits + buildVolumeMidpoint.z;
                newZ += m_cmdMode.ZClearance.DistanceInUnits;
                m_cmdMode.XMove = new Distance(newX);
                m_cmdMode.YMove = new Distance(newY);
                m_cmdMode.ZMove = new Distance(newZ);

                //Redisplay
                m_cmdMode.UpdateMyCommandByForce();
                Global.ActiveViewport.Zoom(true);
            }
        };

        /// <summary>
        /// Holds the viewport's build-volume visibility from BeginMode so that EndMode can restore
        /// it.
        /// </summary>
        bool oldShowBuildVolume = false;

        /// <summary>
        /// Works in three passes: reset to neutral and measure, scale to fit, then re-measure and
        /// center on the build volume's bottom.
        /// </summary>
        public class FitToBuildVolumeCommand : ICommand
        {
            FitObjectsCmdMode m_cmdMode;
            public FitToBuildVolumeCommand(FitObjectsCmdMode command)
            {
                m_cmdMode = command;
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event System.EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public void Execute(object parameter)
            {
                // The clearance and extra scale are saved before the reset so they can be
                // restored. The reset and resend mean the next selection box measures the model
                // without any prior move or scale.
                IwExtent3d selectionBox = new IwExtent3d();
                Distance oldZClearance = m_cmdMode.ZClearance;
                m_cmdMode.ZClearance = new Distance(0.0);
                m_cmdMode.XMove = new Distance(0.0);
                m_cmdMode.YMove = new Distance(0.0);
                m_cmdMode.ZMove = new Distance(0.0);
                m_cmdMode.Scale = 1.0;
                double oldextraScale = m_cmdMode.ExtraScale;
                m_cmdMode.ExtraScale = 100;
                m_cmdMode.UpdateMyCommandByForce();

                Global.OpenContext.ObjectExec.ComputeSelectionBox(out selectionBox);
                IwVector3d selectionDiagonalVector = selectionBox.DiagonalVector;

                IwExtent3d buildVolume = Global.OpenContext.BuildVolume;
                IwVector3d renderingDiagonalVector = buildVolume.DiagonalVector;
                // The available height is reduced by the clearance so that the scaled model still
                // fits under the raised placement.
                renderingDiagonalVector.z -= oldZClearance.DistanceInUnits;

                //ScalingVector = Build Volume/Model Size
                double minScalingFactor = 1.7976931348623158E+307;
                minScalingFactor = System.Math.Min(minScalingFactor, renderingDiagonalVector.x / selectionDiagonalVector.x);
                minScalingFactor = System.Math.Min(minScalingFactor, renderingDiagonalVector.y / selectionDiagonalVector.y);
                minScalingFactor = System.Math.Min(minScalingFactor, renderingDiagonalVector.z / selectionDiagonalVector.z);

                // Scale is 1 at this point, so the multiplication sets it to the factor, and the
                // restored extra scale applies on top of it.
                m_cmdMode.Scale *= minScalingFactor;
                m_cmdMode.ExtraScale = oldextraScale;
                m_cmdMode.UpdateMyCommandByForce();

                // The selection is re-measured after scaling, because centering must use the
                // scaled size.
                Global.OpenContext.ObjectExec.ComputeSelectionBox(out selectionBox);
                IwVector3d currentMidpoint = selectionBox.Evaluate(0.5, 0.5, 0.0);
                IwVector3d buildVolumeMidpoint = buildVolume.Evaluate(0.5, 0.5, 0.0);
                m_cmdMode.FitObjects.ScaleCenter = buildVolumeMidpoint;

                // The moves were zeroed earlier, so this difference serves directly as the
                // absolute move.
                IwVector3d moveFromCenter = buildVolumeMidpoint - currentMidpoint;
                m_cmdMode.XMove = new Distance(moveFromCenter.x);
                m_cmdMode.YMove = new Distance(moveFromCenter.y);
                m_cmdMode.ZMove = new Distance(moveFromCenter.z);
                m_cmdMode.ZClearance = oldZClearance;
                m_cmdMode.ExtraScale = oldextraScale;
                m_cmdMode.UpdateMyCommandByForce();
                Global.ActiveViewport.Zoom(true);
            }
        };

        #region IAppMode Members

        public override void PauseMode()
        {
            IwAssert.Message("Pause Mode");
        }

        /// <summary>
        /// Forces the build volume on, starts in preview, and takes the center of rotation as the
        /// full 3D center (0.5, 0.5, 0.5) of the selection. It then binds the property grid to this
        /// mode so the public properties can be edited.
        /// </summary>
        public override void BeginMode()
        {
            oldShowBuildVolume = Global.ActiveViewport.ShowBuildVolume;
            Global.ActiveViewport.ShowBuildVolume = true;
            PreviewCommand = true; // Start by previewing
            if (FitObjects == null)
                IwAssert.Fails();
            IwExtent3d selectionBox = new IwExtent3d();
            Global.OpenContext.ObjectExec.ComputeSelectionBox(out selectionBox);
            m_savedCenterOfRotation = selectionBox.Evaluate(0.5, 0.5, 0.5);
            GlobalCore.UICallback.SetPropertyGridObject(this);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// The mode is available only with an open context and a non-empty selection.
        /// </summary>
        public override bool CanExecuteCommand()
        {
            if (Global.OpenContext == null)
            {
                return false;
            }

            if (Global.OpenContext.ObjectExec.HasAnySelection)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// On cancel, an edited command has its edit cancelled and is rolled forward. A new command
        /// is rolled back, the selection is reset to its inputs, and the command is disposed.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            Global.ActiveViewport.ShowBuildVolume = oldShowBuildVolume;
            GlobalCore.UICallback.SetPropertyGridObject(null);
            if (cancelCommand)
            {
                if (FitObjects.AreEditingExistingCommand)
                {
                    FitObjects.CancelEditing();
                    FitObjects.RollForward();
                }
                else
                {
                    FitObjects.RollBack();
                    Global.OpenContext.ObjectExec.ClearSelection();
                    foreach (AbsGeometricObject obj in FitObjects.Inputs)
                        Global.OpenContext.ObjectExec.Select(obj, SelectAction.AddToSelectionList);
                    FitObjects.Dispose();
                }
            }
            else // accept command
            {
                // In preview the command was already sent on each change, so it is sent here only
                // when not previewing; dependents are then invalidated and the inputs reselected.
                if (!PreviewCommand)
                {
                    FitObjects.Send();
                }
                FitObjects.NotifyForward(Notification.InvalidateAll);
                FitObjects.AcceptEditing();
                SetInputObjectsSelection(true);
                Global.RepaintAllViews();
            }
        }

        #endregion

        public override string ToString()
        {
            return "Fit Objects Command Mode";
        }
    }
}
