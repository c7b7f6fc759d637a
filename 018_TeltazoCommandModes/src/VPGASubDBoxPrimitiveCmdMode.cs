/*
 * Runs an interactive mode that places a box primitive on a SubD object and then lets the user
 * resize it with gizmos. BeginMode builds a CreateBoxCmd with default dimensions. While
 * InteractiveCreation is true, MouseMove tracks one snapped pick point as the box placement and
 * resends the command as a preview. A left click in MouseDown commits that placement and turns
 * interactive creation off. After that, the three ExtrudeGizmo callbacks turn gizmo drags into new
 * box dimensions, and SnapGizmoPlacementToSelection moves every gizmo back onto the box. EndMode
 * unhooks the property handler, pops the mode, and either commits the edit or cancels it.
 */
using System;

using Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;


using Avalonia.Media;


namespace Teltazo.CommandModes
{
  public class VPGASubDBoxPrimitiveCmdMode : AbstractSubObjectPointCollectionCmdMode
  {
    /// <summary>
    /// When true, OnCommandPropChange ignores command property changes completely.
    /// </summary>
    protected bool PropertyChangeDisabled { get; set; }
    /// <summary>
    /// Reads CurrentCommand through an "as" cast, so it yields null when the current command is not
    /// a CreateBoxCmd. Assigning null, as EndMode does, clears CurrentCommand.
    /// </summary>
    public CreateBoxCmd CreateBoxCommand
    {
      get { return CurrentCommand as CreateBoxCmd; }
      set { CurrentCommand = value; }
    }

    public VPGASubDBoxPrimitiveCmdMode()
      : base()
    {
    }

    public override string ToString()
    {
      return "Box Creation:";
    }

    ExtrudeGizmo ChangeZHeightGizmo { get; set; }
    ExtrudeGizmo ChangeXLengthGizmo { get; set; }
    ExtrudeGizmo ChangeYWidthGizmo { get; set; }

    /// <summary>
    /// Set once CreateGizmos has run; SetSelectedGizmoValue checks it so it never touches a gizmo
    /// field that is still null.
    /// </summary>
    bool gizmosInit = false;

    /// <summary>
    /// Creates one gizmo per box dimension, each wired to its own update callback, then positions
    /// them all from the command's current values.
    /// </summary>
    public override void CreateGizmos()
    {
      gizmosInit = true;

      ChangeZHeightGizmo = new ExtrudeGizmo("ChangeHeight", Global.OpenContext.GizmoObjContainer, this.SubDObject, this, new ExtrudeGizmo.UpdateExtrudeGizmoCallback(UpdateChangeZHeightGizmo));
      ChangeZHeightGizmo.OffsetMultiplier = 0.0;

      ChangeYWidthGizmo = new ExtrudeGizmo("ChangeWidth", Global.OpenContext.GizmoObjContainer, this.SubDObject, this, new ExtrudeGizmo.UpdateExtrudeGizmoCallback(UpdateChangeYWidthGizmo));
      ChangeYWidthGizmo.OffsetMultiplier = 0.0;

      ChangeXLengthGizmo = new ExtrudeGizmo("ChangeLength", Global.OpenContext.GizmoObjContainer, this.SubDObject, this, new ExtrudeGizmo.UpdateExtrudeGizmoCallback(UpdateChangeXLengthGizmo));
      ChangeXLengthGizmo.OffsetMultiplier = 0.0;

      SnapGizmoPlacementToSelection();
    }

    /// <summary>
    /// Local offset (0, 0, z) of the box top, or of its mid-height in CenterOfBox mode, in the box
    /// placement's frame. SnapGizmoPlacementToSelection computes it, and the per-gizmo snap methods
    /// read it, so it must be refreshed before they run.
    /// </summary>
    IwVector3d zHeight;

    /// <summary>
    /// Projects the dragged gizmo origin onto the placement's Z axis line and turns the resulting
    /// distance into a height. Example: ZPosition 0 and gizmo at z = 6 gives height 6, or 12 in
    /// CenterOfBox mode. Returns the new height in universal units.
    /// </summary>
    public double UpdateChangeZHeightGizmo(object node, ExtrudeGizmo gizmo)
    {
      var newpoint = ChangeZHeightGizmo.LocalPlacement.Origin;

      var p1 = CreateBoxCommand.Placement.Origin;
      var yvector = CreateBoxCommand.Placement.ZAxis;
      double dist;
      IwGeometryUtilities.LineClosestPoint(p1, yvector, newpoint, out dist);
      dist -= CreateBoxCommand.ZPosition.InUniversal();
      // In CenterOfBox mode the gizmo sits at half the height above ZPosition, so the measured
      // distance is doubled.
      if (CreateBoxCommand.RelativeBoxPosition == IwRelativeBoxPosition.CenterOfBox)
      {
        dist *= 2.0;
      }

      CreateBoxCommand.ZHeight = new Distance(DistanceUnits.Meters, dist);

      SnapGizmoPlacementToSelection();

      return CreateBoxCommand.ZHeight.InUniversal();
    }


    /// <summary>
    /// Works like the Z callback but along the X axis and always doubles the distance, because the
    /// gizmo sits at XPosition plus half the length. Example: XPosition 1 and gizmo at x = 6 gives
    /// (6 − 1) × 2 = 10.
    /// </summary>
    public double UpdateChangeXLengthGizmo(object node, ExtrudeGizmo gizmo)
    {
      var newpoint = ChangeXLengthGizmo.LocalPlacement.Origin;

      var p1 = CreateBoxCommand.Placement.Origin;
      var yvector = CreateBoxCommand.Placement.XAxis;
      double dist;
      IwGeometryUtilities.LineClosestPoint(p1, yvector, newpoint, out dist);
      dist -= CreateBoxCommand.XPosition.InUniversal();
      dist *= 2.0;

      CreateBoxCommand.XLength = new Distance(DistanceUnits.Meters, dist);

      SnapGizmoPlacementToSelection();
      return CreateBoxCommand.XLength.InUniversal();
    }

    /// <summary>
    /// Same projection along the Y axis: the distance past YPosition is doubled to give the full
    /// width.
    /// </summary>
    public double UpdateChangeYWidthGizmo(object node, ExtrudeGizmo gizmo)
    {
      var newpoint = ChangeYWidthGizmo.LocalPlacement.Origin;
      var p1 = CreateBoxCommand.Placement.Origin;
      var yvector = CreateBoxCommand.Placement.YAxis;
      double dist;
      IwGeometryUtilities.LineClosestPoint(p1, yvector, newpoint, out dist);
      dist -= CreateBoxCommand.YPosition.InUniversal();
      dist *= 2.0;

      CreateBoxCommand.YWidth = new Distance(DistanceUnits.Meters, dist);

      SnapGizmoPlacementToSelection();

      return CreateBoxCommand.YWidth.InUniversal();
    }


    /// <summary>
    /// Computes the shared zHeight offset and then places all three gizmos. Example: height 10 with
    /// ZPosition 2 gives z = 12, or 7 in CenterOfBox mode.
    /// </summary>
    public void SnapGizmoPlacementToSelection()
    {
      double zpos = CreateBoxCommand.ZHeight.InUniversal();
      if (CreateBoxCommand.RelativeBoxPosition == IwRelativeBoxPosition.CenterOfBox)
      {
        zpos /= 2.0;
      }
      zpos += CreateBoxCommand.ZPosition.InUniversal();
      var placement = CreateBoxCommand.Placement;
      zHeight = new IwVector3d(0, 0, zpos);

      SnapZHeightGizmoToSelection();
      SnapXLengthGizmoToSelection();
      SnapYWidthGizmoToSelection();


    }

    /// <summary>
    /// Moves a copy of the box placement up by zHeight and converts it through the SubD node
    /// placement, so the height gizmo sits on top of the box.
    /// </summary>
    public void SnapZHeightGizmoToSelection()
    {
      var placement = CreateBoxCommand.Placement;
      var offsetPoint = placement.TransformPoint(zHeight);
      placement.Origin = offsetPoint;

      ChangeZHeightGizmo.LocalPlacement = placement.TransformAxis2Placement(this.SubDObject.NodePlacement);
    }

    /// <summary>
    /// Puts the width gizmo at local (YWidth/2 + YPosition, zHeight.z), oriented from the
    /// placement's Z and X axes. It uses DistanceInUnits, whereas the update callbacks use
    /// InUniversal.
    /// </summary>
    public void SnapYWidthGizmoToSelection()
    {

      var placement = CreateBoxCommand.Placement;
      double translateOffset = CreateBoxCommand.YWidth.DistanceInUnits / 2.0;
      translateOffset += CreateBoxCommand.YPosition.DistanceInUnits;
      var offsetPoint = new IwVector3d(0, translateOffset, zHeight.z);
      var p2 = placement.TransformPoint(offsetPoint);
      var localPlacement = new IwAxis2Placement(p2, placement.ZAxis, placement.XAxis);

      ChangeYWidthGizmo.LocalPlacement = localPlacement.TransformAxis2Placement(this.SubDObject.NodePlacement);
    }

    /// <summary>
    /// Puts the length gizmo at local x = XLength/2 + XPosition at the same height, oriented from
    /// the placement's Y and Z axes.
    /// </summary>
    public void SnapXLengthGizmoToSelection()
    {
      var placement = CreateBoxCommand.Placement;
      double translateOffset = CreateBoxCommand.XLength.DistanceInUnits / 2.0;
      translateOffset += CreateBoxCommand.XPosition.DistanceInUnits;
      var offsetPoint = new IwVector3d(translateOffset, 0, zHeight.z);
      var p2 = placement.TransformPoint(offsetPoint);
      var localPlacement = new IwAxis2Placement(p2, placement.YAxis, placement.ZAxis);

      ChangeXLengthGizmo.LocalPlacement = localPlacement.TransformAxis2Placement(this.SubDObject.NodePlacement);
    }

    /// <summary>
    /// Applies a typed value, read as meters, to the height only; the length and width gizmos
    /// ignore typed values here.
    /// </summary>
    public override void SetSelectedGizmoValue(double value)
    {
      if (gizmosInit)
      {
        if (ChangeZHeightGizmo.zTransformSelected)
        {
          CreateBoxCommand.ZHeight = new Distance(DistanceUnits.Meters, value);
        }
      }
    }



    /// <summary>
    /// Sends the box command and returns the default IwStatus whatever the outcome.
    /// </summary>
    public override IwStatus SendPointCollectionCommand()
    {
      this.CreateBoxCommand.Send();
      return default(IwStatus);
    }

    /// <summary>
    /// Draws help text in the active viewport only. When points are picked it also draws markers
    /// and, during interactive creation, the yellow box preview edges.
    /// </summary>
    public override void Render(Viewport viewport)
    {
      if (viewport == Global.ActiveViewport)
      {
        string[] textToPrint = new string[2] { "Adjust Box Parameters", "Right Click to Accept" };
        Viewport.DrawHelpStringsOnScreen(textToPrint, 5, 30, Global.PlatformSettings.TextColor);
      }
      if (SelectedPoints.Size > 0)
      {
        int k = 0;
        foreach (var pt in SelectedPoints)
        {
          var onePixel = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(pt.Placement.Origin);
          var linePoint = pt.Placement.Origin + 75.0 * onePixel * pt.Placement.ZAxis;
          viewport.DrawScreenSpaceLine(pt.Placement.Origin, linePoint, Global.PlatformSettings.EdgeThicknessPixels, ConvertColors.IwColorFromWMColor(Colors.Red), true);
          viewport.DrawScreenSpacePoint(pt.Placement.Origin, Global.PlatformSettings.VertexSizePixels * 1.5, ConvertColors.IwColorFromWMColor(Colors.Red), true);
          k++;
          break;
        }

        foreach (var pt in SelectedPoints)
        {
          if(pt.AuxGeometry != null)
          foreach (var auxPt in pt.AuxGeometry)
          {
            // An auxiliary point within 1e-12 of the pick origin is drawn larger in salmon; every
            // other auxiliary point is drawn in green-yellow.
            if (auxPt.DistanceBetween(pt.Placement.Origin) < 1e-12)
            {
              viewport.DrawScreenSpacePoint(auxPt, Global.PlatformSettings.VertexSizePixels + 2.0, ConvertColors.IwColorFromWMColor(Colors.Salmon), true);
            }
            else
            {
              viewport.DrawScreenSpacePoint(auxPt, Global.PlatformSettings.VertexSizePixels + 1.0, ConvertColors.IwColorFromWMColor(Colors.GreenYellow), true);
            }
          }
          k++;
        }

        // The preview is drawn only inside the picked-points branch, so with no pick point no
        // preview appears.
        if (this.CreateBoxCommand.InteractiveCreation)
        {
          var boxPreview = this.CreateBoxCommand.TempPolyBrep;

          if (boxPreview != null)
          {
            var edgeList = boxPreview.GetUniquePolyEdges();
            foreach (var anEdge in edgeList)
            {
              viewport.DrawScreenSpaceLine(anEdge.StartPoint, anEdge.EndPoint, Global.PlatformSettings.EdgeThicknessPixels, ConvertColors.IwColorFromWMColor(Colors.Yellow), true);
            }
          }
        }
      }
    }

    /// <summary>
    /// Redraws the mesh after any command property changes, provided changes are enabled and a SubD
    /// object exists. UpdateCommandIfInvalid runs before the repaint.
    /// </summary>
    public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
    {
      if (!this.PropertyChangeDisabled)
      {
        if (this.SubDObject != null)
        {
          this.SubDObject.Invalidate(ValidationTypes.None | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics);
          this.CreateBoxCommand.UpdateCommandIfInvalid();
          Global.RepaintAllViews();
        }
      }
    }



    /// <summary>
    /// Builds the box command with default values, attaches it through the base mode, and sends it
    /// once so a box exists at the start; gizmos stay hidden until placement is committed.
    /// </summary>
    public override void BeginMode(CommandWithParameters workingCommand)
    {
      // All three sides start at 10, or at 100 when model units are centimeters, and are stored as
      // Meters distances.
      double value = 10.0;
      if (Global.OpenContext.ModelUnits == IwUnits.Centimeters)
        value = 100.0;
      CreateBoxCommand = new CreateBoxCmd(SubDExec);

      var boxDims = new IwVector3d(value, value, value);
      var offsetPoint = new IwVector3d(0, 0, 0);
      IwRelativeBoxPosition relPos = default(IwRelativeBoxPosition);
      CreateBoxCommand.XLength = new Distance(DistanceUnits.Meters, boxDims.x);
      CreateBoxCommand.YWidth = new Distance(DistanceUnits.Meters, boxDims.y);
      CreateBoxCommand.ZHeight = new Distance(DistanceUnits.Meters, boxDims.z);
      CreateBoxCommand.XSegments = 1;
      CreateBoxCommand.YSegments = 1;
      CreateBoxCommand.ZSegments = 1;
      CreateBoxCommand.XPosition = new Distance(DistanceUnits.Meters, offsetPoint.x);
      CreateBoxCommand.YPosition = new Distance(DistanceUnits.Meters, offsetPoint.y);
      CreateBoxCommand.ZPosition = new Distance(DistanceUnits.Meters, offsetPoint.z);
      CreateBoxCommand.RelativeBoxPosition = relPos;
      CreateBoxCommand.Placement = new IwAxis2Placement(false);



      // The handler is attached only after the defaults are set, so those initial assignments do
      // not trigger OnCommandPropChange.
      CreateBoxCommand.PropertyChanged += this.OnCommandPropChange;

      base.BeginMode(CreateBoxCommand);


      CreateBoxCommand.Send();

      this.SubDObject.Invalidate(ValidationTypes.None | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics);

      this.SubDExec.OnMeshModified();

      this.HideGizmos();
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Right clicks are ignored here. A click on a hovered gizmo starts a drag; any other left
    /// click with exactly one pick point commits the placement.
    /// </summary>
    public override void MouseDown(object sender, IwMouseData mData)
    {
      var mouseData = mData;
      if (mouseData.RightButton)
        return;

      if (Global.OpenContext.GizmoObjContainer.HoverGizmo != null)
      {
        Global.OpenContext.GizmoObjContainer.OnBegin(mouseData.X, mouseData.Y);
        return;
      }

      MouseIsDown = true;

      bool leftButton = mData.LeftButton;
      int x = mData.X;
      int y = mData.Y;

      if (mouseData.LeftButton && this.SelectedPoints.Size == 1)
      {
        Global.ClearSelectionHits();
        CreateBoxCommand.Placement = this.SelectedPoints.FirstElement.Placement;
        CreateBoxCommand.InteractiveCreation = false;
        // Turns interactive creation off before the send, so the box stays put and MouseMove shows
        // gizmos from now on. The pick points are cleared at the end.
        CreateBoxCommand.PublicUndoInternal(CommandStack.StackChangeType.MoveForward);
        CreateBoxCommand.Send();


        this.SubDObject.Invalidate(ValidationTypes.None | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics);

        this.SubDExec.OnMeshModified();

        SnapGizmoPlacementToSelection();
        Global.RepaintAllViews();
        this.SelectedPoints.ReSet();
      }
    }




    /// <summary>
    /// While placement is interactive, each move repicks a snapped point and resends the command as
    /// a live preview; after commit it only shows the gizmos.
    /// </summary>
    public override void MouseMove(object sender, IwMouseData mData)
    {
      _ = mData.LeftButton;
      var mouseData = mData;
      int x = mouseData.X, y = mouseData.Y;

      PickingExecutive.Instance.PerformPickingAt(x, y);

      // Hovering a gizmo takes priority over point picking for this move.
      if (HitGizmoOnMove(x, y))
        return;

      IwSelectionType iselection = IwSelectionType.ExistingObjects;
      IwProjectionPlaneType aplane_type = IwProjectionPlaneType.ConstructionPlane;
      if (this.CreateBoxCommand.InteractiveCreation)
      {
        this.HideGizmos();
        Global.ClearSelectionHits();
        var newPoint = new Teltazo.VPGATopLevelObjects.Selection(x, y, aplane_type, iselection, Global.ActiveViewport).PickAndSnap(new IwSnappingParameters(), SelectedPoints);
        // Removing the last point before adding keeps the list at a single pick point that follows
        // the cursor.
        if (this.SelectedPoints.Size == 0)
        {
          this.SelectedPoints.Add(newPoint);
        }
        else
        {
          SelectedPoints.RemoveLast();
          this.SelectedPoints.Add(newPoint);
        }
        this.CreateBoxCommand.Placement = this.SelectedPoints.FirstElement.Placement;
        this.CreateBoxCommand.Send();
      }
      else
      {
        this.ShowGizmos();
      }
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Only finishes an active gizmo drag; other releases do nothing.
    /// </summary>
    public override void MouseUp(object sender, IwMouseData mData)
    {
      if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null)
      {
        Global.OpenContext.GizmoObjContainer.OnEnd();
        return;
      }
    }

    /// <summary>
    /// Unhooks the property handler first, then records the command unless the mode is being
    /// cancelled.
    /// </summary>
    public override void EndMode(bool cancelCommand = false)
    {
      if (CreateBoxCommand != null)
      {
        CreateBoxCommand.PropertyChanged -= this.OnCommandPropChange;
      }

      if (!cancelCommand)
      {
        DiagnosticPrimitiveCommands.RecordSubD(SubDObject, CreateBoxCommand);
      }

      CreateBoxCommand = null;
      // The current selection is copied before PopCommandMode so it can be restored after
      // SubDObject.Edit() on a normal end.
      AbstractPolySelection previousSelection = null;
      if (SubDObject != null && SubDObject.SubDExec.CurrentSelection != null)
      {
        previousSelection = SubDObject.SubDExec.CurrentSelection.Copy() as AbstractPolySelection;
      }
      Global.CommandModeController.PopCommandMode(false, false);

      if (SubDObject != null)
      {
        if (!cancelCommand)
        {
          SubDObject.Edit();
          if (previousSelection != null)
          {
            SubDObject.SubDExec.CurrentSelection = previousSelection;
          }
          SubDObject.Invalidate(ValidationTypes.MeshGraphics);
        }
        else
        {
          // On cancel, editing ends with false instead of applying Edit.
          GlobalCore.UICallback.EndEditing(false);
        }
      }

      // Gizmos are deleted last, whether the mode ended normally or was cancelled.
      DeleteGizmos();
    }

    /// <summary>
    /// Pausing only repaints; the command and gizmos stay in place.
    /// </summary>
    public override void PauseMode()
    {
      Global.RepaintAllViews();
    }
  }
}
