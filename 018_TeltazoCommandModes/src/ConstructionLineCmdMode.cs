/*
 * Places a construction line interactively by following the mouse. While the command is in dynamic
 * placement, each mouse move picks and snaps a point, rebuilds the command's external selections,
 * derives an origin and axis, and re-executes the command so the preview follows the cursor. A
 * left click without a gizmo hit executes once more with updates enabled and turns dynamic
 * placement off, which freezes the line; a right-button release accepts and pops the mode. Render
 * draws a dashed preview centered on the command's origin while a selection exists. After
 * BeginMode subscribes to the command's PropertyChanged, MyOnPropertyChange applies axis presets,
 * resizes the displayed interval and forces a command update unless updates are disabled.
 */
using System;
using System.ComponentModel;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes
{
  /// <summary>
  /// Command mode whose CurrentCommand is expected to be a CreateConstructionLineCmd, reached
  /// through ConstructionLineCommand.
  /// </summary>
  public class ConstructionLineCmdMode : AbsInteractiveBrepCmdModes
  {

    /// <summary>
    /// Reuses the given command as is, or creates a new one owned by the part from
    /// GetPartForGeometryCreation(null). Only a newly created command starts in dynamic placement
    /// with command updates disabled.
    /// </summary>
    public ConstructionLineCmdMode(CreateConstructionLineCmd optExistingExtrudeSketchCommand)
      : base(optExistingExtrudeSketchCommand)
    {
      if (optExistingExtrudeSketchCommand != null)
      {
        this.CurrentCommand = optExistingExtrudeSketchCommand;
      }
      else
      {
        GraphNode owner = Global.OpenContext.GetPartForGeometryCreation(null);
        this.CurrentCommand = new CreateConstructionLineCmd(owner);
        this.ConstructionLineCommand.DynamicPlacementMode = true;
        ConstructionLineCommand.DisableCommandUpdateMethod = true;
      }
    }

    /// <summary>
    /// Typed view of CurrentCommand; because of the as-cast, the getter yields null if
    /// CurrentCommand holds another command type.
    /// </summary>
    public CreateConstructionLineCmd ConstructionLineCommand
    {
      set
      {
        this.CurrentCommand = value;
      }
      get
      {
        return this.CurrentCommand as CreateConstructionLineCmd;
      }
    }

    public override void Render(Viewport viewport)
    {
      ExternalSelectionsList extListList = this.ConstructionLineCommand.ExternalSelection;
      // The preview is drawn only when the first selection group of ExternalSelection has at least
      // one tag.
      if (extListList.SelectionGroups.Size > 0 &&
          extListList.SelectionGroups.FirstElement.SelectionTags.Size > 0)
      {
        IwVector3d origin = this.ConstructionLineCommand.GetOrigin();
        Distance offSet = this.ConstructionLineCommand.DisplaySize;
        IwVector3d axis = this.ConstructionLineCommand.GetAxis();
        double distInUnits = offSet.DistanceInUnits;
        double len = axis.Length();
        // Rejects NaN, infinite, zero or negative sizes and a zero-length axis, so the division
        // below never runs with a zero or non-finite length.
        if (double.IsFinite(distInUnits) && distInUnits > 1.0e-12 &&
            double.IsFinite(len) && len > 1.0e-12)
        {
          axis /= len;
          // Example: origin (0,0,0), display size 10, axis (0,0,2) normalizes to (0,0,1), giving
          // p1 (0,0,-5) and p2 (0,0,5).
          IwVector3d p1 = origin - distInUnits / 2.0 * axis;
          IwVector3d p2 = origin + distInUnits / 2.0 * axis;
          // Dash and gap length is size/8 capped at 2: size 10 gives 1.25, size 40 gives 2.
          double dashInPixels = Math.Min(2.0, distInUnits / 8.0);
          viewport.DrawDottedLine(
            p1, p2, dashInPixels, dashInPixels,
            Global.PlatformSettings.EdgeThicknessPixels * 1.2,
            ConvertColors.IwColorFromWMColor(Colors.Salmon));
        }

      }
      base.Render(viewport);
      //Perform base render last
    }

    #region Mode

    /// <summary>
    /// Initializes Mode at initial startup
    /// </summary>
    public override void BeginMode()
    {

      // Repaints are suppressed during setup; the finally block restores them and repaints even if
      // a step throws.
      GlobalCore.RepaintAllViewsDisabled = true;
      Global.DynamicModeActive = true;
      try
      {

        this.ConstructionLineCommand.PublicExecuteInternal();
        // This subscription is what routes later command property changes to MyOnPropertyChange.
        this.ConstructionLineCommand.PropertyChanged += MyOnPropertyChange;
        this.ConstructionLineCommand.IsNodeVisible = true;
        this.ConstructionLineCommand.UpdateAllCommandSelectionLists();
        base.BeginMode();
        // Any geometry object that is not a VPGAConstructionLine is disposed.
        if (this.ConstructionLineCommand.GeometryObject != null &&
           !(this.ConstructionLineCommand.GeometryObject is VPGAConstructionLine))
        {
          this.ConstructionLineCommand.GeometryObject.Dispose();
        }
        DeleteGizmos();
      }
      finally
      {
        GlobalCore.UICallback.RefreshObjectViewer();
        GlobalCore.RepaintAllViewsDisabled = false;
        Global.RepaintAllViews();
      }
    }
    #region Mouse/Key/Menu
    /// <summary>
    /// Empty override: this mode creates no gizmos of its own, and SnapGizmoPlacements likewise
    /// does nothing.
    /// </summary>
    public override void CreateGizmos()
    {
    }
    public override void SnapGizmoPlacements()
    {
    }

    public void MyOnPropertyChange(object sender, PropertyChangedEventArgs propChangeArg)
    {
      // MouseMoveXY assigns ExternalSelection2Status on every move; returning here keeps that
      // assignment from invalidating and force-updating the command.
      if (propChangeArg.PropertyName == "ExternalSelection2Status")
      {
        return;
      }

      if (propChangeArg.PropertyName == "AxisDefinition")
      {
        IwAxisDefinitionType type = this.ConstructionLineCommand.AxisDefinition;
        bool oldCommand = this.DisableCommandUpdateMethod;
        // Updates are disabled while the three components are written, so no forced update runs on
        // a half-written axis; the previous flag value is restored afterwards.
        this.DisableCommandUpdateMethod = true;
        // Each preset writes a signed unit vector; definition types not listed leave AxisX/Y/Z
        // unchanged.
        switch (type)
        {
          case IwAxisDefinitionType.ZAxis:
            this.ConstructionLineCommand.AxisX = new Distance(0.0);
            this.ConstructionLineCommand.AxisY = new Distance(0.0);
            this.ConstructionLineCommand.AxisZ = new Distance(1.0);
            break;
          case IwAxisDefinitionType.XAxis:
            this.ConstructionLineCommand.AxisX = new Distance(1.0);
            this.ConstructionLineCommand.AxisY = new Distance(0.0);
            this.ConstructionLineCommand.AxisZ = new Distance(0.0);
            break;
          case IwAxisDefinitionType.YAxis:
            this.ConstructionLineCommand.AxisX = new Distance(0.0);
            this.ConstructionLineCommand.AxisY = new Distance(1.0);
            this.ConstructionLineCommand.AxisZ = new Distance(0.0);
            break;
          case IwAxisDefinitionType.NegativeZAxis:
            this.ConstructionLineCommand.AxisX = new Distance(0.0);
            this.ConstructionLineCommand.AxisY = new Distance(0.0);
            this.ConstructionLineCommand.AxisZ = new Distance(-1.0);
            break;
          case IwAxisDefinitionType.NegativeXAxis:
            this.ConstructionLineCommand.AxisX = new Distance(-1.0);
            this.ConstructionLineCommand.AxisY = new Distance(0.0);
            this.ConstructionLineCommand.AxisZ = new Distance(0.0);
            break;
          case IwAxisDefinitionType.NegativeYAxis:
            this.ConstructionLineCommand.AxisX = new Distance(0.0);
            this.ConstructionLineCommand.AxisY = new Distance(-1.0);
            this.ConstructionLineCommand.AxisZ = new Distance(0.0);
            break;
        }
        // The returned axis is not used here.
        this.ConstructionLineCommand.GetAxis();
        this.SnapGizmoPlacements();
        this.DisableCommandUpdateMethod = oldCommand;
      }

      //Need to update the display unit since 1 for the - and + direct, has 1 gizmo, but twice the size
      //in each direction. Modify here, undo modification in OnCommand for gizmo modification when we update 
      VPGAConstructionLine line = this.ConstructionLineCommand.GeometryObject as VPGAConstructionLine;
      if (line != null)
      {
        double size = this.ConstructionLineCommand.DisplaySize.DistanceInUnits;
        // Symmetric interval around the origin: display size 10 gives [-5, 5], matching the span
        // Render draws.
        line.IntervalToDisplay = new IwExtent1d(-size / 2.0, size / 2.0);
      }
      this.ConstructionLineCommand.Invalidate(ValidationTypes.None);
      this.ConstructionLineCommand.Invalidate(ValidationTypes.AllGraphics);
      // The forced update and the propagation to commands below in the stack run only while
      // updates are enabled.
      if (!this.DisableCommandUpdateMethod)
      {
        this.UpdateMyCommandByForce();
        var cmd = this.CurrentCommand as AbstractTopLevelCommand;
        cmd.UpdateBelowMeInCommandStack();
        cmd.IsNodeVisible = true;
      }
      Global.RepaintAllViews();
    }

    /// <summary>
    /// KeyDown for mode.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public override void KeyDownTopLevel(object sender, KeyEventArgs e)
    {
      var curCmd = this.CurrentCommand;
      // Handled is reset before the base handler, so the base class decides whether the key is
      // consumed.
      e.Handled = false;

      base.KeyDownTopLevel(sender, e);

    }

    /// <summary>
    /// Callback Called from Signal on Global capturing of mouse up event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="mData"></param>
    public override void MouseUp(object sender, IwMouseData mData)
    {
      // Once placement is frozen, mouse-up is ignored entirely.
      if (!ConstructionLineCommand.DynamicPlacementMode)
        return;
      MouseIsDown = false;

      IwMouseData mouseData = mData;
      if (mData.LeftButton)
      {
        this.SetSelectionFilters();
        MouseButtonHeld = false;
        this.CurrentCommand?.NotifyForward(Notification.InvalidateAll);
      }

      // Accepting and popping the mode does not end this handler; the movement check below still
      // runs.
      if (mData.RightButton)
      {
        this.AcceptAndPopCommandMode();
      }
      int mouseUpScreenX = mouseData.X;
      int mouseUpScreenY = mouseData.Y;
      int deltaX = Math.Abs(mouseUpScreenX - lastScreenX);
      int deltaY = Math.Abs(mouseUpScreenY - lastScreenY);
      // Manhattan distance from the last recorded screen position under 5 pixels counts as a
      // click: moving (2,2) gives 4, so the selected points are reset and base.MouseUp is skipped.
      if (deltaX + deltaY < 5)
      {
        // Only Deslect until release and if it was the same as mouse pressed
        FirstPoint = true;
        this.SelectedPoints.ReSet();
        return;
      }

      if (this.SelectedPoints.Size > 0)
      {
        IwVector3d worldPoint = this.SelectedPoints[0].ClosestPointOnObject;
        var pt = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(worldPoint);
      }

      DraggingMouse = false;

      base.MouseUp(sender, mData);
      Global.RepaintAllViews();
    }

    /// <summary>
    /// This is what happens when a mouse button is pressed.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="mData"></param>
    public override void MouseDown(object sender, IwMouseData mData)
    {
      // Like MouseUp, presses are ignored once placement is frozen.
      if (!this.ConstructionLineCommand.DynamicPlacementMode)
      {
        return;
      }
      // Start OpenGL command that is used to create image in buffer to be picked from
      if (mData.LeftButton)
      {
        // The gizmo pick starts at the pressed pixel, so a gizmo hit is detected before placement
        // handling.
        Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
        MouseButtonHeld = true;
      }
      MouseDownPt = new IwVector2d(mData.X, mData.Y);
      LastMouseMove = new IwVector2d(mData.X, mData.Y);
      // A gizmo hit returns before MouseIsDown is set and before the line is committed.
      if (this.IsAnyGizmoSelected())
      {
        return;
      }
      MouseIsDown = true;
      if (mData.LeftButton)
      {
        this.SelectedPoints.ReSet();
        // A left click commits: the command executes with updates enabled, then dynamic placement
        // is switched off so later moves no longer drive the line. GeometryObject must be non-null
        // after execution.
        this.ConstructionLineCommand.DisableCommandUpdateMethod = false;
        // Execute the current Command
        this.ConstructionLineCommand.PublicExecuteInternal();
        this.ConstructionLineCommand.DynamicPlacementMode = false;
        this.ConstructionLineCommand.GeometryObject.Invalidate(ValidationTypes.Geometry);
        GlobalCore.UICallback.RefreshObjectViewer();
        Global.RepaintAllViews();

      }
    }
    public override void MouseMoveXY(int xPixel, int yPixel, bool leftButtonPressed)
    {
      // A frozen line returns to dynamic placement when the first selection group is missing or
      // has no tags.
      if (!this.ConstructionLineCommand.DynamicPlacementMode)
      {
        if (ConstructionLineCommand.ExternalSelection.SelectionGroups.Size == 0 ||
          ConstructionLineCommand.ExternalSelection.SelectionGroups.FirstElement.SelectionTags.Size == 0)
        {
          ConstructionLineCommand.DynamicPlacementMode = true;
        }
      }
      if (!this.ConstructionLineCommand.DynamicPlacementMode)
      {
        return;
      }
      GlobalCore.RepaintAllViewsDisabled = true;
      IwSelectionType gSelectionModeNext = IwSelectionType.ExistingObjects;
      IwProjectionPlaneType gViewPlaneType = IwProjectionPlaneType.ViewportPlane;

      Global.ClearSelectionHits();

      //
      // Create a Selection -- Store Record in the Global selection Set and Set Selection
      // Newest hit will always be the first of the #NameRecords Hit
      //
      Selection newSelect = new Selection(
                                      xPixel,
                                      yPixel,
                                      gViewPlaneType,
                                      gSelectionModeNext,
                                      Global.ActiveViewport);  // <- Current Sel

      //Do object snapping
      IwSelectedPoint newPoint = newSelect.PickAndSnap(default(IwSnappingParameters),
              this.SelectedPoints);

      // Copy of the snapped point whose ClosestPointOnObject is the snapped placement origin.
      IwSelectedPoint selPt = new IwSelectedPoint(newPoint)
      {
        ClosestPointOnObject = newPoint.Placement.Origin
      };

      if (this.ConstructionLineCommand.DynamicPlacementMode)
      {
        // Both selection lists are rebuilt from scratch on every move.
        this.ConstructionLineCommand.ExternalSelection.Clear();
        this.ConstructionLineCommand.ExternalSelection2.Clear();


        //Build ExternalSelection for command
        //Just update most recent point
        if (this.SelectedPoints.Size == 0)
        {
          this.SelectedPoints.Add(selPt);
        }
        else
        {
          this.SelectedPoints.RemoveLast();
          this.SelectedPoints.Add(selPt);
        }

        // this will add the points or swap if we're over a different vertex
        Teltazo.VPGATopLevelObjects.ObjectLevel.ExternalSelectionTools.AddSelectedPointForPointVectorToExternalSelections(this.ConstructionLineCommand, selPt, out bool added);

        IwVector3d pt0 = new IwVector3d();
        AbsGeometricObject b0 = null;
        // Initial values are overwritten by the out parameters below.
        IwVector3d axis = new IwVector3d(1, 1, 0);
        IwVector3d dummy = new IwVector3d();

        IwTArray<IIdentifiable> ids = new IwTArray<IIdentifiable>();
        // Fills pt0 from the rebuilt ExternalSelection; its result is not checked, so pt0 keeps
        // whatever the call writes.
        Teltazo.VPGATopLevelObjects.ObjectLevel.ExternalSelectionTools.CanConvertExternalSelectionToPoint(
                ConstructionLineCommand.ExternalSelection,
                out pt0,
                out b0,
                ids);

        string futureStatus = null;
        // When ExternalSelection2 cannot be converted to vectors, the command's current axis is
        // kept; futureStatus is still stored as the status.
        if (Teltazo.VPGATopLevelObjects.ObjectLevel.ExternalSelectionTools.CanConvertExternalSelectionToVectors(ConstructionLineCommand.ExternalSelection2,
                out axis,
                out dummy,
                out futureStatus) == false)
        {
          axis = this.ConstructionLineCommand.GetAxis();
        }
        ConstructionLineCommand.ExternalSelection2Status = futureStatus;
        // Origin and axis may be adjusted from the object and sub-object under the cursor before
        // they are written.
        CreateConstructionLineCmd.ModifyIfCircleCone(newPoint.ObjectHit as GraphNode, newPoint.SubObjectHit as IIdentifiable, ref pt0, ref axis, ref dummy);
        bool oldCommand = this.DisableCommandUpdateMethod;
        // Disabling updates keeps the six component setters from each forcing a command update;
        // one PublicExecuteInternal applies them together.
        this.DisableCommandUpdateMethod = true;
        this.ConstructionLineCommand.OriginX = new Distance(pt0.x);
        this.ConstructionLineCommand.OriginY = new Distance(pt0.y);
        this.ConstructionLineCommand.OriginZ = new Distance(pt0.z);
        this.ConstructionLineCommand.AxisX = new Distance(axis.x);
        this.ConstructionLineCommand.AxisY = new Distance(axis.y);
        this.ConstructionLineCommand.AxisZ = new Distance(axis.z);
        this.ConstructionLineCommand.PublicExecuteInternal();
        this.DisableCommandUpdateMethod = oldCommand;
      }
      else
      {
        this.SelectedPoints.ReSet();
      }

      // Repaints were held back since the start of the move, so this is the single repaint per
      // mouse move.
      GlobalCore.RepaintAllViewsDisabled = false;
      Global.RepaintAllViews();
    }
  }
  #endregion
  #endregion

}
