/*
 * Runs an interactive mode for placing and then adjusting a construction plane held by an
 * EditableConstructionPlaneCmd. While the command's DynamicPlacementMode is on, each mouse move
 * picks and snaps a point under the cursor, makes it the command's external selection and
 * re-executes the command with every offset and angle reset to zero. A left click commits the
 * plane, ends dynamic placement and shows three gizmos. From then on, SnapGizmoPlacements rebuilds
 * the plane from the command's offsets and angles and places the gizmos. Dragging a gizmo writes
 * back either into those offsets and the Z angle or into the plane's displayed UV extent, and a
 * right-button release accepts and pops the mode.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes
{
  /// <summary>
  /// CreateGizmos must have run before SnapGizmoPlacements, since that method writes to all three
  /// gizmos without null checks.
  /// </summary>
  public class ConstructionPlaneCmdMode : AbsInteractiveBrepCmdModes
  {
    /// <summary>
    /// Set only while UpdateConstructionPlaneGizmo writes the plane gizmo's values into the
    /// command; OnCommandPropChange calls SnapGizmoPlacements, which returns at once while this is
    /// true.
    /// </summary>
    private bool DisableSnapGizmo;

    /// <summary>
    /// Gizmo placement captured when a drag of the plane gizmo starts (see BeginTransformEvent).
    /// </summary>
    private IwAxis2Placement LastTransformOffset { get; set; }
    private TransformGizmo ConstructionPlaneGizmo { get; set; }
    private TransformGizmo ConstructionPlaneMaxGizmo { get; set; }
    private TransformGizmo ConstructionPlaneMinGizmo { get; set; }

    /// <summary>
    /// Typed view of CurrentCommand that yields null when the current command is another type;
    /// BeginMode, EndMode, MouseDown, MouseMoveXY and SnapGizmoPlacements dereference it without a
    /// null check.
    /// </summary>
    public EditableConstructionPlaneCmd CPlaneCommand
    {
      get { return CurrentCommand as EditableConstructionPlaneCmd; }
      set { CurrentCommand = value; }
    }

    /// <summary>
    /// With a null argument this constructor sets no command, so one must be assigned before
    /// BeginMode subscribes to it.
    /// </summary>
    public ConstructionPlaneCmdMode(EditableConstructionPlaneCmd optExistingCPlaneCommand)
      : base(optExistingCPlaneCommand)
    {
      if (optExistingCPlaneCommand != null)
      {
        this.CPlaneCommand = optExistingCPlaneCommand;
      }
    }

    public override void BeginMode()
    {
      base.BeginMode();
      // A value typed into the panel moves the placed plane at once.
      CPlaneCommand.PropertyChanged += OnCommandPropChange;
    }

    public override void EndMode(bool cancelCommand)
    {
      // Pairs the subscription made in BeginMode, so the command stops calling into this mode once
      // it ends.
      CPlaneCommand.PropertyChanged -= OnCommandPropChange;
      base.EndMode(cancelCommand);
    }

    private void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
    {
      // Any property change, whatever its name, re-places the plane and gizmos.
      SnapGizmoPlacements();
    }

    public override void BeginTransformEvent(Gizmo gizmo, int x, int y)
    {
      if (gizmo == ConstructionPlaneGizmo)
      {
        // Only the plane gizmo's start placement is recorded; the corner gizmos keep no start
        // state.
        LastTransformOffset = gizmo.LocalPlacement;
      }
    }

    /// <summary>
    /// All three gizmos call this while dragged (see CreateGizmos); comparing the gizmo argument
    /// picks which branch runs.
    /// </summary>
    public virtual void UpdateConstructionPlaneGizmo(object node, TransformGizmo gizmo, bool executeTransform)
    {
      if (gizmo == ConstructionPlaneGizmo)
      {
        DisableSnapGizmo = true;
        try
        {
          IwAxis2Placement placement = gizmo.NodePlacement;
          IwAxis2Placement localPlacement = gizmo.LocalPlacement;

          IwAxis2Placement parentPlacement = CPlaneCommand.ConstructionPlane.OriginalPlanePlacement;

          // The dragged origin is expressed in the frame of the original plane placement, so z
          // becomes the offset along the normal and x, y the in-plane shifts; with an original
          // origin at (0,0,0), unit axes along world X, Y, Z and the gizmo at (2,3,5), this gives
          // PlaneOffset 5, XOffset 2, YOffset 3.
          IwVector3d localPoint = parentPlacement.InvertPoint3d(gizmo.LocalPlacement.Origin);

          CPlaneCommand.PlaneOffset = new Distance(localPoint.z);
          CPlaneCommand.XOffset = new Distance(localPoint.x);
          CPlaneCommand.YOffset = new Distance(localPoint.y);

          IwVector3d xAxisNow = CPlaneCommand.ConstructionPlane.OriginalPlanePlacement.XAxis;
          IwVector3d xAxis = localPlacement.XAxis;
          // Counter-clockwise angle in degrees, measured about the gizmo's Z axis, from the
          // original X axis to the gizmo's X axis; SnapGizmoPlacements applies it back as a turn
          // about the offset Z axis.
          double angle = localPlacement.ZAxis.CCWPositiveAngleBetweenInDegrees(xAxisNow, xAxis);
          CPlaneCommand.ZRotationAngle = new Angle(AngleUnits.Degrees, angle);
        }
        finally // is executed even in the event of an error.
        {
          // Clearing the flag in finally keeps an exception in the writes above from leaving
          // snapping off for good.
          DisableSnapGizmo = false;
        }
      }


      // Max corner drag: the gizmo's origin is mapped into the plane's UV space, and the new
      // extent starts at the kept Min corner, with AddPoint2d adding the dragged point.
      if (gizmo == ConstructionPlaneMaxGizmo)
      {
        IwAxis2Placement localPlacement = gizmo.LocalPlacement;
        IwVector2d min = CPlaneCommand.ConstructionPlane.UVDomainToDisplay.Min;
        IwVector2d max = CPlaneCommand.ConstructionPlane.UVDomainToDisplay.Max;

        IwVector3d worldMax = CPlaneCommand.ConstructionPlane.NodePlacement.EvaluatePoint2d(max);

        worldMax = localPlacement.Origin;

        IwVector2d maxUv = CPlaneCommand.ConstructionPlane.NodePlacement.InvertPoint2d(worldMax);

        IwExtent2d uv = new IwExtent2d(min);

        uv.AddPoint2d(maxUv);

        CPlaneCommand.ConstructionPlane.UVDomainToDisplay = uv;
        // The Brep is rebuilt for the new extent before its geometry is invalidated for redraw.
        CPlaneCommand.ConstructionPlane.UpdateBrep();

        CPlaneCommand.ConstructionPlane.Invalidate(ValidationTypes.Geometry);
      }

      // Mirror of the branch above with the roles swapped: Max is kept and the dragged point
      // becomes the other corner.
      if (gizmo == ConstructionPlaneMinGizmo)
      {
        IwAxis2Placement localPlacement = gizmo.LocalPlacement;
        IwVector2d min = CPlaneCommand.ConstructionPlane.UVDomainToDisplay.Min;
        IwVector2d max = CPlaneCommand.ConstructionPlane.UVDomainToDisplay.Max;

        IwVector3d worldMin = CPlaneCommand.ConstructionPlane.NodePlacement.EvaluatePoint2d(min);

        worldMin = localPlacement.Origin;

        IwVector2d minUv = CPlaneCommand.ConstructionPlane.NodePlacement.InvertPoint2d(worldMin);

        IwExtent2d uv = new IwExtent2d(max);

        uv.AddPoint2d(minUv);

        CPlaneCommand.ConstructionPlane.UVDomainToDisplay = uv;
        CPlaneCommand.ConstructionPlane.UpdateBrep();

        CPlaneCommand.ConstructionPlane.Invalidate(ValidationTypes.Geometry);
      }


      // Runs after every branch and outside the DisableSnapGizmo guard, so the plane and all three
      // gizmos are re-placed from the values just written.
      SnapGizmoPlacements();
    }

    public override void MouseUp(object sender, IwMouseData mData)
    {
      MouseIsDown = false;
      IwMouseData localMData = mData;

      // A left release ends the gizmo hold and tells the current command to invalidate everything;
      // the null-conditional covers a mode with no command set.
      if (mData.LeftButton)
      {
        SetSelectionFilters();

        int xNow = mData.X;
        int yNow = mData.Y;

        MouseButtonHeld = false;

        CurrentCommand?.NotifyForward(Notification.InvalidateAll);
      }

      // Accepts the mode on right release; the distance check below still runs afterwards.
      if (mData.RightButton)
        AcceptAndPopCommandMode();

      int currentDistX = localMData.X;
      int currentDistY = localMData.Y;

      int orginalDistX = lastScreenX;
      int orginalDistY = lastScreenY;

      int distX = Math.Abs(currentDistX - orginalDistX);
      int distY = Math.Abs(currentDistY - orginalDistY);

      // A total move under 5 pixels since lastScreenX/Y counts as a click, resets point picking
      // and skips the base MouseUp; from (100,100) to (103,101) gives 3 + 1 = 4, which is a click.
      if (distX + distY < 5)
      {
        FirstPoint = true;
        SelectedPoints.ReSet();

        return;
      }

      double pixelSize = SelectedPoints.Size > 0
        ? Global.ActiveViewport.GetOnePixelSizeInWorldSpace(SelectedPoints[0].ClosestPointOnObject)
        : 10;

      DraggingMouse = false;

      base.MouseUp(sender, mData);

      Global.RepaintAllViews();
    }

    public override void MouseDown(object sender, IwMouseData mData)
    {
      if (mData.LeftButton)
      {
        // The gizmo container is told a press began at this pixel before the gizmo check below
        // decides whether placement handles the press.
        Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
        MouseButtonHeld = true;
      }

      MouseDownPt = new IwVector2d(mData.X, mData.Y);
      LastMouseMove = new IwVector2d(mData.X, mData.Y);

      if (IsAnyGizmoSelected())
        return;

      // Outside dynamic placement, a press does nothing more here.
      if (!CPlaneCommand.DynamicPlacementMode) return;

      MouseIsDown = true;

      // A left click commits the plane: the command runs with updates enabled, and dynamic
      // placement ends so later moves no longer re-pick.
      if (mData.LeftButton)
      {
        SelectedPoints.ReSet();

        CPlaneCommand.DisableCommandUpdateMethod = false;
        CPlaneCommand.PublicExecuteInternal();

        // Dynamic placement must be cleared before SnapGizmoPlacements, which returns early while
        // it is on.
        CPlaneCommand.DynamicPlacementMode = false;

        SnapGizmoPlacements();
        ShowGizmos();

        CPlaneCommand.GeometryObject.Invalidate(ValidationTypes.AllGraphics);
        GlobalCore.UICallback.RefreshObjectViewer();

        Global.RepaintAllViews();
      }
    }



    public override void MouseMoveXY(int xPixel, int yPixel, bool leftButtonPressed)
    {
      // Re-enters dynamic placement when the command has no selection group, or its first group
      // has no tags.
      if (!CPlaneCommand.DynamicPlacementMode)
      {
        if (CPlaneCommand.ExternalSelection.SelectionGroups.Size == 0 ||
          CPlaneCommand.ExternalSelection.SelectionGroups.FirstElement.SelectionTags.Size == 0)
        {
          CPlaneCommand.DynamicPlacementMode = true;
        }
      }

      if (!CPlaneCommand.DynamicPlacementMode) return;

      HideGizmos();

      // Offsets and angles are zeroed so the plane sits exactly on the snapped point while it
      // follows the cursor.
      CPlaneCommand.PlaneOffset = new Distance(0);
      CPlaneCommand.XOffset = new Distance(0);
      CPlaneCommand.YOffset = new Distance(0);
      CPlaneCommand.ZRotationAngle = new Angle(AngleUnits.Degrees, 0);
      CPlaneCommand.XRotationAngle = new Angle(AngleUnits.Degrees, 0);
      CPlaneCommand.YRotationAngle = new Angle(AngleUnits.Degrees, 0);

      // Repaints are held off during the pick and execute, and a single repaint follows at the
      // end.
      GlobalCore.RepaintAllViewsDisabled = true;

      IwSelectionType selectionType = IwSelectionType.ExistingObjects;
      IwProjectionPlaneType projectionPlaneType = IwProjectionPlaneType.ConstructionPlane;

      Global.ClearSelectionHits();

      Selection selection = new Selection(xPixel, yPixel, projectionPlaneType, selectionType, Global.ActiveViewport);

      IwSelectedPoint selectedPoint = selection.PickAndSnap(new IwSnappingParameters(), SelectedPoints);

      if (CPlaneCommand.DynamicPlacementMode)
      {
        CPlaneCommand.ExternalSelection.Clear();

        // During placement SelectedPoints keeps a single entry, and each newly snapped point
        // replaces the previous one.
        if (SelectedPoints.Size == 0)
        {
          SelectedPoints.Add(selectedPoint);
        }
        else
        {
          SelectedPoints.RemoveLast();
          SelectedPoints.Add(selectedPoint);
        }

        VPGATopLevelObjects.ObjectLevel.ExternalSelectionTools.AddSelectedPointForPointVectorToExternalSelections(CPlaneCommand, selectedPoint, out bool newValue);
        IwAxis2Placement placement = selectedPoint.Placement;

        // The update method is switched off around the execute and back on afterwards, and the
        // plane being placed is marked as not selectable.
        DisableCommandUpdateMethod = true;
        CPlaneCommand.PublicExecuteInternal();

        CPlaneCommand.BrepObject.UpdateGraphicCache();
        CPlaneCommand.BrepObject.IsNodeSelectable = false;
        DisableCommandUpdateMethod = false;

        CPlaneCommand.UpdateAllCommandSelectionLists();

      }
      else
        SelectedPoints.ReSet();

      GlobalCore.RepaintAllViewsDisabled = false;
      Global.RepaintAllViews();
    }


    public override void Render(Viewport viewport)
    {
      base.Render(viewport);

      // The help hint is drawn only in the active viewport, and only when the platform setting
      // asks for it.
      if (Global.PlatformSettings.DisplayCommandModeHelp && viewport == Global.ActiveViewport)
      {
        string[] hs = new string[] { "Right Click to Accept" };
        Viewport.DrawHelpStringsOnScreen(hs, 5, 30, Global.PlatformSettings.TextColor);
      }

      string command = "";

      if (command.Length > 0)
        Viewport.DrawCmdValueAndKeyboard(command, KeyboardInput, LastMouseMove);
    }

    /// <summary>
    /// Makes the plane's gizmo (offsets and turn) and its two corner gizmos, which
    /// SnapGizmoPlacements places; dragging any of them calls UpdateConstructionPlaneGizmo.
    /// </summary>
    public override void CreateGizmos()
    {
      ConstructionPlaneGizmo = new TransformGizmo("ConstructionPlane", Global.OpenContext.GizmoObjContainer, CPlaneCommand, this, UpdateConstructionPlaneGizmo);
      // Only the plane gizmo reports its drag start, so LastTransformOffset is recorded for it
      // alone.
      ConstructionPlaneGizmo.GizmoOnBeginEvent += BeginTransformEvent;
      ConstructionPlaneMaxGizmo = new TransformGizmo("ConstructionMaxPlane", Global.OpenContext.GizmoObjContainer, CPlaneCommand, this, UpdateConstructionPlaneGizmo);
      ConstructionPlaneMinGizmo = new TransformGizmo("ConstructionMinPlane", Global.OpenContext.GizmoObjContainer, CPlaneCommand, this, UpdateConstructionPlaneGizmo);
    }

    public override void SetSelectedGizmoValue(double value)
    {
    }

    public override void SnapGizmoPlacements()
    {
      // Skipped during dynamic placement, when the gizmos are hidden, and while a plane-gizmo drag
      // is writing values back.
      if (CPlaneCommand.DynamicPlacementMode) return;
      if (DisableSnapGizmo) return;

      IwVector3d p0 = IwVector3d.Zero;
      IwAxis2Placement placement = CPlaneCommand.ConstructionPlane.OriginalPlanePlacement;

      // A zero-length X axis means there is no usable plane placement yet, so nothing is placed.
      if (placement.XAxis.Length() < 1e-12)
        return;

      // Starting from OriginalPlanePlacement, the origin shifts by PlaneOffset along Z, XOffset
      // along X and YOffset along Y; offsets 5, 2 and 3 on a world-aligned origin at zero give
      // (2,3,5).
      placement.Origin = placement.Origin +
      CPlaneCommand.PlaneOffset.DistanceInUnits * placement.ZAxis +
      CPlaneCommand.XOffset.DistanceInUnits * placement.XAxis +
      CPlaneCommand.YOffset.DistanceInUnits * placement.YAxis;

      placement.RotateAboutAxisAtPointDegrees(CPlaneCommand.ZRotationAngle.InDegrees(), placement.Origin, placement.ZAxis);

      // The plane gizmo is assigned after the Z turn and before the X and Y tilts, matching
      // UpdateConstructionPlaneGizmo, which reads back only offsets and the Z angle.
      ConstructionPlaneGizmo.LocalPlacement = placement;

      placement.RotateAboutAxisAtPointDegrees(CPlaneCommand.XRotationAngle.InDegrees(), placement.Origin, placement.XAxis);

      placement.RotateAboutAxisAtPointDegrees(CPlaneCommand.YRotationAngle.InDegrees(), placement.Origin, placement.YAxis);


      // The plane itself receives the placement with all three turns applied.
      CPlaneCommand.ConstructionPlane.NodePlacement = placement;

      Invalidate(ValidationTypes.Geometry);
      InvalidateForward(ValidationTypes.Geometry);
      CPlaneCommand.ConstructionPlane.InvalidateForward(ValidationTypes.Geometry);

      // On the plane gizmo, the translation, dual-plane, X and Y scale and uniform scale handles
      // are turned off.
      ConstructionPlaneGizmo.ComponentSuppressionFlags = 
        TransformGizmo.SuppressSubGizmoFlags.SuppressTransX | TransformGizmo.SuppressSubGizmoFlags.SuppressTransY | TransformGizmo.SuppressSubGizmoFlags.SuppressTransZ | 
        TransformGizmo.SuppressSubGizmoFlags.SuppressDualXY | TransformGizmo.SuppressSubGizmoFlags.SuppressDualYZ | TransformGizmo.SuppressSubGizmoFlags.SuppressDualZX |
        TransformGizmo.SuppressSubGizmoFlags.SuppressScaleX |
        TransformGizmo.SuppressSubGizmoFlags.SuppressScaleY |
        TransformGizmo.SuppressSubGizmoFlags.SuppressScaleXYZ
        ;


      //We use a new placement here, axes are based on construction plane
      IwVector3d max3d = placement.EvaluatePoint2d(CPlaneCommand.ConstructionPlane.UVDomainToDisplay.Max);
      // The Max corner of the displayed UV extent is mapped to 3D through the final placement and
      // given the plane's X and Y axes.
      ConstructionPlaneMaxGizmo.LocalPlacement = new IwAxis2Placement(max3d, placement.XAxis, placement.YAxis);

      // The corner gizmos have their rotation and X/Y scale handles turned off, so they only move
      // a corner of the extent.
      ConstructionPlaneMaxGizmo.ComponentSuppressionFlags =
        TransformGizmo.SuppressSubGizmoFlags.SuppressRotation |
        TransformGizmo.SuppressSubGizmoFlags.SuppressIsoRotX | TransformGizmo.SuppressSubGizmoFlags.SuppressIsoRotY | TransformGizmo.SuppressSubGizmoFlags.SuppressIsoRotZ |
        TransformGizmo.SuppressSubGizmoFlags.SuppressScaleX |
        TransformGizmo.SuppressSubGizmoFlags.SuppressScaleY;

      //We use a new placement here, axes are based on construction plane
      IwVector3d min3d = placement.EvaluatePoint2d(CPlaneCommand.ConstructionPlane.UVDomainToDisplay.Min);
      // The Min corner is placed the same way as the Max corner above.
      ConstructionPlaneMinGizmo.LocalPlacement = new IwAxis2Placement(min3d, placement.XAxis, placement.YAxis);

      ConstructionPlaneMinGizmo.ComponentSuppressionFlags =
        TransformGizmo.SuppressSubGizmoFlags.SuppressRotation |
        TransformGizmo.SuppressSubGizmoFlags.SuppressIsoRotX | TransformGizmo.SuppressSubGizmoFlags.SuppressIsoRotY | TransformGizmo.SuppressSubGizmoFlags.SuppressIsoRotZ |
        TransformGizmo.SuppressSubGizmoFlags.SuppressScaleX |
        TransformGizmo.SuppressSubGizmoFlags.SuppressScaleY;
    }

  }
}
