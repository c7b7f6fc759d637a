/*
 * Drives an interactive fit of the selected objects into the build volume through a FitObjectsCmd
 * that is either new or reopened for editing. The mode is handed to the property grid, and its
 * properties write scale, extra scale, moves, Z clearance and rotations through to the command.
 * While preview is on, UpdateCommand resends the command about a center of rotation captured in
 * BeginMode and repaints, so the scene follows each edit. Three nested button commands compute
 * moves or a scale from the selection box and the build volume, then refresh through
 * UpdateCommand. BeginMode and EndMode must run as a pair, because EndMode restores the viewport's
 * build-volume flag saved in BeginMode.
 */
using System;
using System.Windows;
using System.Windows.Input;

using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;


namespace Teltazo.VPGATopLevelObjects
{
  public class FitObjectsCmdMode : AbstractTopLevelCommandMode
  {
    #region Variables
    /// <summary>
    /// Center of the selection box, captured in BeginMode. UpdateCommand uses it as the origin of
    /// the placement sent with each preview, so rotations turn about that point.
    /// </summary>
    private IwVector3d m_savedCenterOfRotation;
    /// <summary>
    /// Backing fields for the three button commands. Their properties create them lazily and keep
    /// them for the life of the mode.
    /// </summary>
    private DropGroupToFloorCommand m_dropGroupToFloor;
    private MoveToBuildVolumeCommand m_moveToBuildVolume;
    private FitToBuildVolumeCommand m_fitToBuildVolume;

    /// <summary>
    /// Starts at ZAxisUp, matching the zero rotations given to a new command, so picking ZAxisUp
    /// first changes nothing.
    /// </summary>
    private ModelOrientationType m_objectOrientation = ModelOrientationType.ZAxisUp;

    /// <summary>
    /// Filled by Render for the active viewport and then drawn.
    /// </summary>
    private IwExtent3d selectionBox;
    #endregion Variables

    #region Properties

    public ModelOrientationType ObjectOrientation
    {
      get { return m_objectOrientation; }
      set
      {
        if (value != m_objectOrientation)
        {
          m_objectOrientation = value;

          // Each orientation maps to fixed angles in degrees: XAxisUp turns 90 about Y, YAxisUp 90
          // about X, and ZAxisDown 180 about X. The X and Y rotation setters only store the angle,
          // so the single UpdateCommand after the switch sends the new preview. ZRotate stays 0
          // here and so never triggers its own refresh.
          switch (m_objectOrientation)
          {
            case ModelOrientationType.ZAxisUp:
              this.XRotate = 0.0;
              this.YRotate = 0.0;
              this.ZRotate = 0.0;
              break;
            case ModelOrientationType.XAxisUp:
              this.XRotate = 0.0;
              this.YRotate = 90.0;
              this.ZRotate = 0.0;
              break;
            case ModelOrientationType.YAxisUp:
              this.XRotate = 90.0;
              this.YRotate = 0.0;
              this.ZRotate = 0.0;
              break;             
            case ModelOrientationType.ZAxisDown:
              this.XRotate = 180.0;
              this.YRotate = 0.0;
              this.ZRotate = 0.0;
              break;
            case ModelOrientationType.XAxisDown:
              this.XRotate = 0.0;
              this.YRotate = -90.0;
              this.ZRotate = 0.0;
              break;
            case ModelOrientationType.YAxisDown:
              this.XRotate = -90.0;
              this.YRotate = 0.0;
              this.ZRotate = 0.0;
              break;
          }
          UpdateCommand();
          base.NotifyPropertyChanged("ObjectOrientation");
        }
      }
    }

    /// <summary>
    /// Scale, the three move distances, XRotate and YRotate write through to the command without
    /// refreshing the preview or raising a change notice. Code that sets them follows up with
    /// UpdateCommand.
    /// </summary>
    public double Scale
    {
      get { return this.CurrentCommand.Scale; }
      set
      {
        if (value != this.CurrentCommand.Scale)
        {
          this.CurrentCommand.Scale = value;
        }
      }
    }
    public double ExtraScale
    {
      // Shown as a percentage while the command stores a factor: a stored 1.0 reads as 100, and
      // setting 150 stores 1.5.
      get { return this.CurrentCommand.ExtraScale*100; }
      set
      {
        if (value != this.CurrentCommand.ExtraScale)
        {
          this.CurrentCommand.ExtraScale = value / 100;
          UpdateCommand();
          base.NotifyPropertyChanged("ExtraScale");
        }
      }
    }

    public Distance XMove
    {
      get { return this.CurrentCommand.XMove; }
      set
      {
        // Distances are compared only by their numeric value in units.
        if (value.DistanceInUnits != this.CurrentCommand.XMove.DistanceInUnits)
        {
          this.CurrentCommand.XMove = value;
        }
      }
    }
    public Distance YMove
    {
      get { return this.CurrentCommand.YMove; }
      set
      {
        if (value.DistanceInUnits != this.CurrentCommand.YMove.DistanceInUnits)
        {
          this.CurrentCommand.YMove = value;
        }
      }
    }
    public Distance ZMove
    {
      get { return this.CurrentCommand.ZMove; }
      set
      {
        if (value.DistanceInUnits != this.CurrentCommand.ZMove.DistanceInUnits)
        {
          this.CurrentCommand.ZMove = value;
        }
      }
    }
    public Distance ZClearance
    {
      get { return this.CurrentCommand.ZClearance; }
      set
      {
        // Unlike the move setters, a clearance change refreshes the preview at once and notifies
        // the grid.
        if (value.DistanceInUnits != this.CurrentCommand.ZClearance.DistanceInUnits)
        {
          this.CurrentCommand.ZClearance = value;
          UpdateCommand();
          base.NotifyPropertyChanged("ZClearance");
        }
      }
    }

    public double XRotate
    {
      get { return this.CurrentCommand.XRotate; }
      set
      {
        if (value != this.CurrentCommand.XRotate)
        {
          this.CurrentCommand.XRotate = value;
        }
      }
    }
    public double YRotate
    {
      get { return this.CurrentCommand.YRotate; }
      set
      {
        if (value != this.CurrentCommand.YRotate)
        {
          this.CurrentCommand.YRotate = value;
        }
      }
    }
    public double ZRotate
    {
      get { return this.CurrentCommand.ZRotate; }
      set
      {
        if (value != this.CurrentCommand.ZRotate)
        {
          this.CurrentCommand.ZRotate = value;
          UpdateCommand();
          base.NotifyPropertyChanged("ZRotate");
        }
      }
    }

    public FitObjectsCmd CurrentCommand
    {
      get { return this.AbstractCurrentCommand as FitObjectsCmd; }
      set { this.AbstractCurrentCommand = value; }
    }

    public IwVector3d GetCenterOfRotation()
    {
      // Returns the field's default until BeginMode has computed the selection center.
      return m_savedCenterOfRotation;
    }

    //Light Weight Commands
    public DropGroupToFloorCommand DropGroupToFloor
    {
      get
      {
        // Each of these three properties builds its command once, bound to this mode, and returns
        // that same instance afterwards.
        if (m_dropGroupToFloor == null)
        {
          m_dropGroupToFloor = new DropGroupToFloorCommand(this);
        }
        return m_dropGroupToFloor;
      }
    }

    public MoveToBuildVolumeCommand MoveToBuildVolume
    {
      get
      {
        if (m_moveToBuildVolume == null)
        {
          m_moveToBuildVolume = new MoveToBuildVolumeCommand(this);
        }
        return m_moveToBuildVolume;
      }
    }

    public FitToBuildVolumeCommand FitToBuildVolume
    {
      get
      {
        if (m_fitToBuildVolume == null)
        {
          m_fitToBuildVolume = new FitToBuildVolumeCommand(this);
        }
        return m_fitToBuildVolume;
      }
    }
    #endregion Properties

    #region Constructor
    public override bool CanExecuteCommand()
    {
      // The mode is offered only while the object executor reports a selection.
      if (Global.OpenContext.ObjectExec.HasAnySelection)
        return true;
      return false;
    }

    public FitObjectsCmdMode(IwTArray<GraphicObject> selectedObjects, FitObjectsCmd optExistingCommand)
    {
      this.CurrentCommand = optExistingCommand;
      // Preview is on from the start, so property changes are sent to the command as they happen
      // and EndMode skips its own Send.
      this.PreviewCommand = true;

      //Required For Both Cases
      // Reset the transformation values
      if (this.CurrentCommand == null)
      {
        // Defaults are set through the properties. The ZClearance, ExtraScale and ZRotate setters
        // each refresh the preview when their value changes, and ExtraScale 100 is stored as a
        // factor of 1.0.
        this.CurrentCommand = new FitObjectsCmd(selectedObjects);

        this.Scale = 1.0;
        this.XMove = new Distance(DistanceUnits.DISTANCE_UNITS_MILLIMETERS, 0.0);
        this.YMove = new Distance(DistanceUnits.DISTANCE_UNITS_MILLIMETERS, 0.0);
        this.ZMove = new Distance(DistanceUnits.DISTANCE_UNITS_MILLIMETERS, 0.0);
        this.ZClearance = new Distance(DistanceUnits.DISTANCE_UNITS_MILLIMETERS, 0.0);
        this.XRotate = 0.0;
        this.YRotate = 0.0;
        this.ZRotate = 0.0;
        this.ExtraScale = 100.0;
      }
      else
      {
        //Do this to update the selected objects, and source node to Preview Mesh dependencies
        //Get rid of extra selected objects!
        this.SelectInputObjects();
        // The existing command is reopened after its inputs are reselected. EndMode must close it
        // with AcceptEditing or CancelEditing.
        this.CurrentCommand.StartEditing();
      }

      //update the Selected Objects, last action is to put any objects we are moving in the selection list
      SetInputObjectsSelection(false);
    }

    //Handle events
    public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
    {
      this.UpdateCommand();
    }

    public void UpdateCommand()
    {
      // Without preview nothing is sent here, but the views are still repainted.
      if (this.PreviewCommand)
      {
        //Force the Center of Rotation back to be the bottom, and call Send
        this.CurrentCommand.CurrentPlacement = new IwAxis2Placement(GetCenterOfRotation(), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
        this.CurrentCommand.Send();
      }
      Global.RepaintAllViews();
    }
    #endregion Constructor

    #region Public Override Functions

    public override void Render(Viewport viewport)
    {
      if (viewport == Global.ActiveViewport)
      {
        // The selection box is recomputed on every render of the active viewport, so the drawn
        // outline follows the previewed transform.
        Global.OpenContext.ObjectExec.ComputeSelectionBox(out this.selectionBox);
        DrawExtent3d(this.selectionBox, viewport);

        String fpsReport = Global.PlatformSettings.DisplayCommandModeName;
      }
    }

    public override void PauseMode()
    {
      IwAssert.Message("Pause Mode");
    }

    private bool oldShowBuildVolume;

    public override void BeginMode()
    {
      // The build-volume flag is saved here and restored first in EndMode, so the volume is shown
      // only while this mode is active.
      oldShowBuildVolume = Global.ActiveViewport.ShowBuildVolume;
      Global.ActiveViewport.ShowBuildVolume = true;

      this.PreviewCommand = true;
      if (this.CurrentCommand == null)
      {
        IwAssert.Fails();
      }

      // Then update the object's UI and the 3D scene views.
      IwExtent3d boundingBox;
      Global.OpenContext.ObjectExec.ComputeSelectionBox(out boundingBox);
      // The center of rotation is the middle of the selection box on all three axes. For example,
      // a box from (0,0,0) to (10,20,30) gives (5,10,15).
      m_savedCenterOfRotation = boundingBox.Evaluate(0.5, 0.5, 0.5);

      UICallback.SetPropertyGridObject(this);
      Global.RepaintAllViews();
    }

    public override void EndMode(bool cancelCommand = false)
    {

      Global.ActiveViewport.ShowBuildVolume = oldShowBuildVolume;
      UICallback.SetPropertyGridObject(null);

      if (cancelCommand)
      {
        // An edited existing command is cancelled and rolled forward to its prior state. A command
        // new to this mode is rolled back, its inputs are reselected, and it is disposed.
        if (this.CurrentCommand.AreEditingExistingCommand)
        {
          this.CurrentCommand.CancelEditing();
          this.CurrentCommand.RollForward();
        }
        else
        {
          //Make sure the command can move us back
          this.CurrentCommand.RollBack();
          //Reselect the inputs
          Global.OpenContext.ObjectExec.ClearSelection();
          // The selection was cleared just above, so afterwards it holds exactly the command's
          // inputs.
          foreach(GraphicObject input in this.CurrentCommand.Inputs)
          {
            Global.OpenContext.ObjectExec.Select(input, SelectAction.AddToSelectionList);
          }
          //Dispose of our current command.   Creating a new command will put it in the graph.
          this.CurrentCommand.Dispose();
        }
      }
      else
      {
        // With preview on, as set by the constructor and BeginMode, UpdateCommand has already sent
        // the command, so only the commit steps follow.
        if (!this.PreviewCommand)
        {
          this.CurrentCommand.Send();
        }
        this.CurrentCommand.NotifyForward(Notification.DATA);
        this.CurrentCommand.AcceptEditing();
        Global.OpenContext.HistoryContainer.RollForwardToEnd();

        //When done, set that we are done keeping the objects selected
        SetInputObjectsSelection(true);

        Global.RepaintAllViews();
      }
    }

    public override string ToString()
    {
      return "Fit Objects Command Mode";
    }

    #endregion Public Override Functions

    #region Command Class Definitions

    public class DropGroupToFloorCommand : ICommand
    {
      /// <summary>
      /// Mode whose current command and properties this button reads and writes.
      /// </summary>
      FitObjectsCmdMode m_cmdMode;
      public DropGroupToFloorCommand(FitObjectsCmdMode command)
      {
        m_cmdMode = command;
      }

      public bool CanExecute(object parameter)
      {
        return true;
      }

      public void Execute(object parameter)
      {
        // The scale center is reset to the origin before the drop.
        m_cmdMode.CurrentCommand.ScaleCenter = new IwVector3d(0, 0, 0);
        IwExtent3d objectsBox;
        Global.OpenContext.ObjectExec.ComputeSelectionBox(out objectsBox);
        IwExtent3d buildBox = Global.OpenContext.BuildVolume;

        // Only Z changes. The gap between the selection's bottom center and the build volume's
        // bottom center is added to the current Z move, then the clearance. For example, ZMove 5,
        // selection bottom at z 12, floor at 0 and clearance 2 give 5 + (0 - 12) + 2 = -5.
        IwVector3d bottomCenter = objectsBox.Evaluate(0.5, 0.5, 0);
        IwVector3d buildBottomCenter = buildBox.Evaluate(0.5, 0.5, 0);
        IwVector3d newTransform = buildBottomCenter - bottomCenter;
        double zMove = m_cmdMode.ZMove.DistanceInUnits + newTransform.z;

        zMove += m_cmdMode.ZClearance.DistanceInUnits;
        m_cmdMode.ZMove = new Distance(zMove);

        m_cmdMode.UpdateCommand();
        Global.ActiveViewport.Zoom(true, false);
      }

      /// <summary>
      /// CanExecuteChanged is routed to WPF's CommandManager.RequerySuggested, so the button's
      /// enabled state is requeried along with the rest of the UI.
      /// </summary>
      public event EventHandler CanExecuteChanged
      {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
      }
    }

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

      public void Execute(object parameter)
      {
        m_cmdMode.CurrentCommand.ScaleCenter = new IwVector3d(0, 0, 0);
        IwExtent3d objectsBox;
        Global.OpenContext.ObjectExec.ComputeSelectionBox(out objectsBox);
        IwExtent3d buildBox = Global.OpenContext.BuildVolume;

        // Same offset as the drop, but applied to X and Y as well, so the selection's bottom
        // center lands on the floor center. Each offset is added to the current move; for example,
        // XMove 3 with the selection center at x 40 and the build center at x 100 gives a new
        // XMove of 63.
        IwVector3d bottomCenter = objectsBox.Evaluate(0.5, 0.5, 0);
        IwVector3d buildBottomCenter = buildBox.Evaluate(0.5, 0.5, 0);
        IwVector3d newTransform = buildBottomCenter - bottomCenter;
        double xMove = m_cmdMode.XMove.DistanceInUnits + newTransform.x;
        double yMove = m_cmdMode.YMove.DistanceInUnits + newTransform.y;
        double zMove = m_cmdMode.ZMove.DistanceInUnits + newTransform.z;

        zMove += m_cmdMode.ZClearance.DistanceInUnits;
        m_cmdMode.XMove = new Distance(xMove);
        m_cmdMode.YMove = new Distance(yMove);
        m_cmdMode.ZMove = new Distance(zMove);

        m_cmdMode.UpdateCommand();
        Global.ActiveViewport.Zoom(true, false);
      }

      public event EventHandler CanExecuteChanged
      {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
      }
    }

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

      public void Execute(object parameter)
      {
        //Compute the Selection Size
        IwExtent3d objectsBox;
        
        //Save and Zero The Z Clearance, for computation purposes
        Distance tempClearance = m_cmdMode.ZClearance;
        // Clearance, moves, scale and extra scale are first reset to neutral values, so the box
        // measured next reflects the objects without this command's scale or moves. The saved
        // clearance and extra scale are put back afterwards.
        m_cmdMode.ZClearance = new Distance(0);
        //Zero the Position
        m_cmdMode.XMove = new Distance(0);
        m_cmdMode.YMove = new Distance(0);
        m_cmdMode.ZMove = new Distance(0);
        m_cmdMode.Scale = 1.0;
        //Save and Zero the Extra Scale
        double tempExtraScale = m_cmdMode.ExtraScale;
        // 100 percent is a factor of 1.0, so extra scale drops out of the measurement.
        m_cmdMode.ExtraScale = 100;

        //Update The Command So Selection Computation is correct
        m_cmdMode.UpdateCommand();

        //First, compute our scale.
        Global.OpenContext.ObjectExec.ComputeSelectionBox(out objectsBox);
        IwVector3d objectsDiagonal = objectsBox.DiagonalVector;

        IwExtent3d buildBox = Global.OpenContext.BuildVolume;
        IwVector3d buildDiagonal = buildBox.DiagonalVector;
        // Usable height leaves out the clearance. For example, a build diagonal of (200, 200,
        // 100), a clearance of 10 and a selection diagonal of (50, 40, 30) give ratios of 4, 5 and
        // 3. The uniform scale is then 3, since Scale was reset to 1 above.
        buildDiagonal.z -= tempClearance.DistanceInUnits;

        // Starts far above any expected ratio, so the first Math.Min takes the X ratio. An axis on
        // which the selection has zero size divides to positive infinity and drops out of the
        // minimum.
        double newScale = 1.7976931348623158e+307;

        //Next Entry Should Be To Fit (or to actually fill) Build Volume
        newScale = Math.Min(newScale, buildDiagonal.x / objectsDiagonal.x);
        newScale = Math.Min(newScale, buildDiagonal.y / objectsDiagonal.y);
        newScale = Math.Min(newScale, buildDiagonal.z / objectsDiagonal.z);

        //Add to our current scale
        m_cmdMode.Scale *= newScale;

        //Restore Extra Scale
        m_cmdMode.ExtraScale = tempExtraScale;

        // The scale is applied about the build floor's center before the box is measured again.
        m_cmdMode.CurrentCommand.ScaleCenter = buildBox.Evaluate(0.5, 0.5, 0);

        //Update the Command
        m_cmdMode.UpdateCommand();

        //Recompute the Selection Size After Scale
        //Next, compute the move.
        Global.OpenContext.ObjectExec.ComputeSelectionBox(out objectsBox);

        // The move comes straight from the newly measured offset instead of being added to the old
        // move, since the moves were zeroed above.
        IwVector3d objectsBottomCenter = objectsBox.Evaluate(0.5, 0.5, 0);
        IwVector3d buildBottomCenter = buildBox.Evaluate(0.5, 0.5, 0);

        m_cmdMode.CurrentCommand.ScaleCenter = buildBottomCenter;

        IwVector3d newTransform = buildBottomCenter - objectsBottomCenter;

        double xMove = newTransform.x;
        double yMove = newTransform.y;
        double zMove = newTransform.z;

        m_cmdMode.XMove = new Distance(xMove);
        m_cmdMode.YMove = new Distance(yMove);
        m_cmdMode.ZMove = new Distance(zMove);

        //ReSet Our Z Clearance
        m_cmdMode.ZClearance = tempClearance;
        //Restore Extra Scale
        m_cmdMode.ExtraScale = tempExtraScale;

        // Final refresh with the restored clearance and extra scale.
        m_cmdMode.UpdateCommand();
        Global.ActiveViewport.Zoom(true, false);
      }

      public event EventHandler CanExecuteChanged
      {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
      }
    }

    #endregion Command Class Definitions
  }
}
